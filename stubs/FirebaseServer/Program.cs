// Stand-in for Firebase on this machine, so the app can run and be tested without the cloud:
// - Firebase Authentication's sign-in call: POST /v1/accounts:signInWithPassword?key=...
// - the Realtime Database REST API: GET/PUT/POST/DELETE /<path>.json?auth=<idToken>,
//   on one JSON tree kept in a file (loaded at start, saved after each write).
// Run: dotnet run --project stubs/FirebaseServer -- --urls http://127.0.0.1:5055
//        [--data firebase-data.json] [--key K] [--email E] [--password P] [--token-seconds 3600]
// Account defaults are the values src/Services/FirebaseService.cs is configured with; an idToken
// lasts --token-seconds (Firebase: one hour). Environment FIREBASE_DATA, FIREBASE_API_KEY,
// FIREBASE_EMAIL, FIREBASE_PASSWORD, FIREBASE_TOKEN_SECONDS also work.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

string Opcao(string nome, string env, string padrao)
{
    int i = Array.IndexOf(args, "--" + nome);
    if (i >= 0 && i + 1 < args.Length) return args[i + 1];
    return Environment.GetEnvironmentVariable(env) ?? padrao;
}

var arquivo = Path.GetFullPath(Opcao("data", "FIREBASE_DATA", "firebase-data.json"));
var chave = Opcao("key", "FIREBASE_API_KEY", "YOUR_FIREBASE_API_KEY");
var email = Opcao("email", "FIREBASE_EMAIL", "app-account@mail.example");
var senha = Opcao("password", "FIREBASE_PASSWORD", "YOUR_FIREBASE_PASSWORD");
var validade = int.Parse(Opcao("token-seconds", "FIREBASE_TOKEN_SECONDS", "3600"));

var jsonOpcoes = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var trava = new object();
var tokens = new Dictionary<string, DateTime>();   // idToken -> fim da validade (UTC)
JsonNode? raiz = File.Exists(arquivo) && new FileInfo(arquivo).Length > 0
    ? JsonNode.Parse(File.ReadAllText(arquivo)) : null;
var banco = new Banco(raiz, arquivo, jsonOpcoes);

var construtor = WebApplication.CreateBuilder(args);
construtor.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);   // sem log por pedido
var app = construtor.Build();
Console.WriteLine($"Firebase stand-in: data {arquivo}, account {email}");

// Um só middleware: o caminho de login tem ':' e os caminhos do banco são livres.
app.Run(async ctx =>
{
    var req = ctx.Request;
    var caminho = req.Path.Value ?? "/";     // já decodificado (%3A -> ':')
    string corpo;
    using (var leitor = new StreamReader(req.Body)) corpo = await leitor.ReadToEndAsync();

    async Task Responder(int status, string json)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(json);
    }
    string Erro(string msg) => new JsonObject { ["error"] = new JsonObject {
        ["code"] = 400, ["message"] = msg,
        ["errors"] = new JsonArray(new JsonObject { ["message"] = msg, ["domain"] = "global", ["reason"] = "invalid" }) } }.ToJsonString();

    if (caminho == "/v1/accounts:signInWithPassword" && HttpMethods.IsPost(req.Method))
    {
        if (req.Query["key"] != chave) { await Responder(400, Erro("API key not valid. Please pass a valid API key.")); return; }
        JsonObject? dados = null;
        try { dados = JsonNode.Parse(corpo) as JsonObject; } catch (JsonException) { }
        if (dados?["email"]?.ToString() != email || dados?["password"]?.ToString() != senha)
        { await Responder(400, Erro("INVALID_LOGIN_CREDENTIALS")); return; }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        lock (trava) tokens[token] = DateTime.UtcNow.AddSeconds(validade);
        await Responder(200, new JsonObject {
            ["kind"] = "identitytoolkit#VerifyPasswordResponse", ["localId"] = "stand-in-user",
            ["email"] = email, ["displayName"] = "", ["idToken"] = token, ["registered"] = true,
            ["refreshToken"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), ["expiresIn"] = validade.ToString() }.ToJsonString());
        return;
    }

    if (!caminho.EndsWith(".json")) { await Responder(404, "{\"error\":\"Not found\"}"); return; }
    DateTime fim;
    bool conhecido;
    lock (trava) conhecido = tokens.TryGetValue(req.Query["auth"].ToString(), out fim);
    if (!conhecido) { await Responder(401, "{\"error\":\"Permission denied\"}"); return; }
    if (DateTime.UtcNow >= fim) { await Responder(401, "{\"error\":\"Auth token is expired\"}"); return; }

    var partes = caminho[..^".json".Length].Split('/', StringSplitOptions.RemoveEmptyEntries);
    JsonNode? valor = null;
    if (HttpMethods.IsPut(req.Method) || HttpMethods.IsPost(req.Method))
    {
        try { valor = JsonNode.Parse(corpo); }
        catch (JsonException)
        { await Responder(400, "{\"error\":\"Invalid data; couldn't parse JSON object, array, or value.\"}"); return; }
    }

    string resposta;
    switch (req.Method)
    {
        case "GET": resposta = banco.Ler(partes); break;
        case "PUT": resposta = valor?.ToJsonString(jsonOpcoes) ?? "null"; banco.Gravar(partes, valor); break;
        case "POST":
            var id = banco.NovoId();
            banco.Gravar([.. partes, id], valor);
            resposta = new JsonObject { ["name"] = id }.ToJsonString(); break;
        case "DELETE": banco.Gravar(partes, null); resposta = "null"; break;
        default: await Responder(405, "{\"error\":\"Method not allowed\"}"); return;
    }
    await Responder(200, resposta);
});

app.Run();

// A árvore JSON do banco, protegida por um lock e salva no arquivo a cada escrita.
class Banco(JsonNode? raiz, string arquivo, JsonSerializerOptions opcoes)
{
    const string Letras = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz"; // em ordem ASCII
    readonly object trava = new();
    long ultimoMs;
    readonly int[] aleatorio = new int[12];

    public string Ler(string[] partes)
    {
        lock (trava)
        {
            JsonNode? no = raiz;
            foreach (var p in partes) no = (no as JsonObject)?[p];
            return no?.ToJsonString(opcoes) ?? "null";
        }
    }

    // PUT: troca o valor no caminho (criando os pais); null apaga. Depois poda nós vazios e salva.
    public void Gravar(string[] partes, JsonNode? valor)
    {
        lock (trava)
        {
            if (partes.Length == 0) raiz = valor;
            else
            {
                if (raiz is not JsonObject) raiz = new JsonObject();
                var pai = (JsonObject)raiz;
                foreach (var p in partes[..^1])
                {
                    if (pai[p] is not JsonObject filho) pai[p] = filho = new JsonObject();
                    pai = filho;
                }
                if (valor is null) pai.Remove(partes[^1]); else pai[partes[^1]] = valor;
            }
            raiz = Podar(raiz);
            var temp = arquivo + ".tmp";
            File.WriteAllText(temp, raiz?.ToJsonString(new JsonSerializerOptions(opcoes) { WriteIndented = true }) ?? "null");
            File.Move(temp, arquivo, overwrite: true);
        }
    }

    // Como o Firebase: sem valores null nem objetos vazios.
    static JsonNode? Podar(JsonNode? no)
    {
        if (no is not JsonObject obj) return no;
        foreach (var nome in obj.Select(kv => kv.Key).ToList())
        {
            if (Podar(obj[nome]) is null) obj.Remove(nome);
        }
        return obj.Count == 0 ? null : obj;
    }

    // Id como os do Firebase: 8 letras do tempo em ms + 12 aleatórias; no mesmo ms, soma 1.
    public string NovoId()
    {
        lock (trava)
        {
            long agora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (agora != ultimoMs)
                for (int i = 0; i < 12; i++) aleatorio[i] = RandomNumberGenerator.GetInt32(64);
            else
            {
                int i = 11;
                for (; i >= 0 && aleatorio[i] == 63; i--) aleatorio[i] = 0;
                if (i >= 0) aleatorio[i]++;
            }
            ultimoMs = agora;
            var id = new char[20];
            for (int i = 7; i >= 0; i--, agora /= 64) id[i] = Letras[(int)(agora % 64)];
            for (int i = 0; i < 12; i++) id[8 + i] = Letras[aleatorio[i]];
            return new string(id);
        }
    }
}
