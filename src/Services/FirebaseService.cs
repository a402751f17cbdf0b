using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Privelor.Models;              // <-- sua classe Choca
using Microsoft.Maui.Storage;       // <-- Preferences

namespace Privelor.Services
{

    /// <summary>
    /// Talks to the Realtime Database REST API under termostatos/{MAC}. Each call signs in first
    /// when needed and passes the id token as the auth query parameter. In demo mode every path
    /// uses the fixed demo node instead of a MAC.
    /// </summary>
    public class FirebaseService
    {

        private const string FirebaseApiKey = "YOUR_FIREBASE_API_KEY";
        /// <summary>
        /// Both URLs are read from the environment once, at type initialization. Paths are appended
        /// directly, so each URL must end with '/'.
        /// </summary>
        private static readonly string FirebaseBaseUrl = Environment.GetEnvironmentVariable("FIREBASE_BASE_URL") ?? "https://thermostat-rtdb.example/";
        private static readonly string FirebaseAuthUrl = Environment.GetEnvironmentVariable("FIREBASE_AUTH_URL") ?? "https://identitytoolkit.googleapis.com/";
        private const string Email = "app-account@mail.example";
        private const string Senha = "YOUR_FIREBASE_PASSWORD";
        /// <summary>
        /// A single HttpClient is reused for every request made by this instance.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// AutenticarAsync checks the token and its expiry together before signing in again.
        /// </summary>
        private string? _idToken;                      // id_token, renovado quando expira
        private DateTime _idTokenExpira;               // fim da validade (UTC) dada pelo expiresIn
        private readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(10);
        private readonly AppState _state;
        private CancellationTokenSource? _pollingCts;
       
        public FirebaseService(AppState state)
        {
            _state = state;
        }

        /// Evento disparado a cada leitura nova (string Date+Temp+Hum).
        public event Action<string>? DadosRecebidos;

        /// <summary>
        /// Never throws: a sign-in failure, an HTTP error or bad JSON all return an empty string.
        /// Sign-in runs before deviceId is checked.
        /// </summary>
        public async Task<string> BuscarUltimoLogAsync(string deviceId)
        {
            try
            {
                await AutenticarAsync().ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(deviceId))
                    return string.Empty;

                string macSan;

                // A blank deviceId has already returned empty above, even in demo mode.
                if (_state.ModoDemonstracao)
                {
                    // sempre o nó de demonstração quando em modo demo
                    macSan = "Google";
                }
                else
                {
                    // Upper-casing maps any casing of the MAC to the same node key.
                    macSan = (deviceId ?? string.Empty).ToUpper();
                    if (string.IsNullOrEmpty(macSan)) return string.Empty;
                }


                var url = $"{FirebaseBaseUrl}termostatos/{macSan}/Principal/dados.json?auth={_idToken}";
                var resp = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return string.Empty;

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // o body vai ser algo como "\"24/05/25 10:57:10 24.0°C 56%\"" 
                // deserialize tira o primeiro que é removido pelo último Trim('"')
                var jsonString = JsonSerializer.Deserialize<string>(body);                 // remove aspas
                // The body is a JSON string. Deserialize unwraps the outer quotes, and Trim
                // removes quotes stored inside the value. A "null" body gives an empty string.
                return jsonString?.Trim('"') ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;   // Nunca lança
            }
        }

        /// <summary>
        /// Unlike the read methods, this method throws. It raises InvalidOperationException for a
        /// blank deviceId and lets EnsureSuccessStatusCode throw on HTTP failure. The token is
        /// serialized, so it is stored as a JSON string.
        /// </summary>
        public async Task SaveFcmTokenAsync(string deviceId, string token)
        {
            await AutenticarAsync().ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(deviceId))
                throw new InvalidOperationException("DeviceId não configurado.");

            var macSan = deviceId.ToUpper();

            var url = $"{FirebaseBaseUrl}termostatos/{macSan}/Notificacao/fcmToken.json?auth={_idToken}";
            var body = new StringContent(JsonSerializer.Serialize(token),
                                         Encoding.UTF8,
                                         "application/json");
            var resp = await _httpClient.PutAsync(url, body).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
        }


        /// <summary>
        /// An empty Id means create (POST) and a non-empty Id means update (PUT). Every failure
        /// propagates to the caller.
        /// </summary>
        public async Task<string> SaveChocaAsync(Choca choca)
        {
            try
            {
                // 1) Autentica (obtém chave de autenticação no Firebase)
                await AutenticarAsync().ConfigureAwait(false);

                // 2) Recupera o MAC do termostato a partir do Preferences (em modo demo, o nó de
                //    demonstração, o mesmo que GetChocasAsync lê)
                var mac = _state.ModoDemonstracao ? "Google" : Preferences.Default
                                     .Get("DeviceId", string.Empty);

                // A blank DeviceId preference means no thermostat has been saved.
                if (string.IsNullOrWhiteSpace(mac))
                    throw new InvalidOperationException("Nenhum termostato salvo.");

                var macSan = mac.ToUpper();
                if (string.IsNullOrEmpty(macSan))
                    throw new InvalidOperationException("MAC inválido.");

                // 3) Serializador de corpo: ignora campos nulos para não mandar null explicitamente
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                // Id is serialized as "id" when set, so updated records also store their own key.
                // On create it is null and omitted.
                var jsonBody = new StringContent(
                    JsonSerializer.Serialize(choca, jsonOptions),
                    Encoding.UTF8,
                    "application/json");

                string resultId;
                HttpResponseMessage resp;

                // 4) Se Id está vazio → faz POST em /Chocas (Firebase gera novo <id>)
                if (string.IsNullOrWhiteSpace(choca.Id))
                {
                    // Monta URL de POST: .../termostatos/{mac}/Chocas.json?auth={token}
                    var postUrl = $"{FirebaseBaseUrl}termostatos/{macSan}/Chocas.json?auth={_idToken}";
                    resp = await _httpClient.PostAsync(postUrl, jsonBody).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException($"Falha ao criar choca: {resp.StatusCode}");

                    // a resposta do Firebase para POST é algo como {"name":"-Mv1X2Y..."}
                    var respJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The POST response looks like {"name": "<key>"}. GetProperty throws if "name"
                    // is missing.
                    using (var doc = JsonDocument.Parse(respJson))
                    {
                        // "name" contém o novo <id> gerado
                        resultId = doc.RootElement.GetProperty("name").GetString();
                        // Assigning the Id back means a later save of the same object takes the
                        // PUT path.
                        choca.Id = resultId;  // preenche o próprio objeto para quem chamou ter o ID
                    }
                }
                else
                {
                    // 5) Se Id NÃO está vazio → faz PUT em /Chocas/{choca.Id}
                    resultId = choca.Id;

                    var putUrl = $"{FirebaseBaseUrl}termostatos/{macSan}/Chocas/{resultId}.json?auth={_idToken}";
                    // PUT replaces the whole node, so fields that are null on choca are omitted
                    // from the body and vanish from the stored record.
                    resp = await _httpClient.PutAsync(putUrl, jsonBody).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException($"Falha ao atualizar choca: {resp.StatusCode}");
                }

                return resultId;
            }
            catch (Exception)
            {
                // repropaga a exceção para que o ViewModel receba e trate o erro
                throw;
            }

        }

        /// <summary>
        /// Exclui (DELETE) uma choca específica, dado o MAC do termostato salvo em Preferences
        /// e o chocaId passado.
        /// </summary>
        /// <param name="chocaId">O ID da choca a ser deletada.</param>
        public async Task DeleteChocaAsync(string chocaId)
        {
            // 1) Autentica  
            await AutenticarAsync().ConfigureAwait(false);

            // 2) Recupera o MAC do termostato do Preferences
            //    (o mesmo que você usou no SaveChocaAsync; em modo demo, o nó de demonstração)
            string mac = _state.ModoDemonstracao ? "Google" : Preferences.Default.Get("DeviceId", string.Empty);
            if (string.IsNullOrWhiteSpace(mac))
                throw new InvalidOperationException("Nenhum termostato salvo.");

            var macSan = mac.ToUpper();
            if (string.IsNullOrEmpty(macSan))
                throw new InvalidOperationException("MAC inválido.");

            // 3) Monta URL de DELETE com a estrutura de paths
            //    .../termostatos/{MAC}/Chocas/{chocaId}.json?auth={token}
            string delUrl = $"{FirebaseBaseUrl}termostatos/{macSan}/Chocas/{chocaId}.json?auth={_idToken}";

            // 4) Envia DELETE
            var resp = await _httpClient.DeleteAsync(delUrl).ConfigureAwait(false);
            // Failure here throws, unlike GetChocasAsync, which returns empty.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"Falha ao excluir choca: {resp.StatusCode}");
        }

        /// <summary>
        /// Recupera TODAS as chocas do termostato (do nó Chocas), retornando um dicionário:
        /// chave = ID inteiro da choca, valor = instância de Choca.
        /// </summary>
        public async Task<Dictionary<string, Choca>> GetChocasAsync()
        {
            // Never throws; any failure, including sign-in, gives an empty dictionary. Keys are
            // the database node keys.
            try
            {
                // 1) Autentica
                await AutenticarAsync().ConfigureAwait(false);

                string macSan;

                if (_state.ModoDemonstracao)
                {
                    // sempre o nó de demonstração quando em modo demo
                    macSan = "Google";
                }
                else
                {
                    // 2) Recupera o MAC do termostato do Preferences
                    string mac = Preferences.Default.Get("DeviceId", string.Empty);

                    // No saved device gives an empty result here, whereas Save and Delete throw.
                    if (string.IsNullOrWhiteSpace(mac))
                        return new Dictionary<string, Choca>();

                    macSan = mac.ToUpper();
                    if (string.IsNullOrEmpty(macSan))
                        return new Dictionary<string, Choca>();

                }

                // 3) Monta URL GET para o nó Chocas do MAC escolhido
                //    Ex.: .../termostatos/{MacOuDemo}/Chocas.json?auth={token}
                string url = $"{FirebaseBaseUrl}termostatos/{macSan}/Chocas.json?auth={_idToken}";

                var resp = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return new Dictionary<string, Choca>();

                // A missing Chocas node returns the literal null, which deserializes to null and
                // falls back to an empty dictionary.
                string content = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var opts = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // O POST/PUT grava as chaves em camelCase; como a leitura ignora
                // maiúsculas/minúsculas, a desserialização para Choca é direta.
                return JsonSerializer.Deserialize<Dictionary<string, Choca>>(content, opts)
                       ?? new Dictionary<string, Choca>();
            }
            catch
            {
                return new Dictionary<string, Choca>();
            }
        }


        /// Autentica e obtém id_token se ainda não estiver em memória ou se já expirou.
        private async Task AutenticarAsync()
        {
            // The cached token is reused until its expiry time has passed.
            if (!string.IsNullOrEmpty(_idToken) && DateTime.UtcNow < _idTokenExpira) return;

            var authUrl = $"{FirebaseAuthUrl}v1/accounts:signInWithPassword?key={FirebaseApiKey}";
            var authBody = new StringContent(JsonSerializer.Serialize(new
            {
                email = Email,
                password = Senha,
                returnSecureToken = true
            }), Encoding.UTF8, "application/json");

            var authResp = await _httpClient.PostAsync(authUrl, authBody).ConfigureAwait(false);
            if (authResp.IsSuccessStatusCode)
            {
                var json = await authResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var data = JsonSerializer.Deserialize<FirebaseAuthResponse>(json);
                // If a successful response lacks idToken, the token becomes empty and the next
                // call signs in again. An expiresIn of "3600" makes the token valid for one hour;
                // unparsable text falls back to 3600 s.
                _idToken = data?.idToken ?? string.Empty;
                // expiresIn vem em segundos, como texto ("3600").
                _idTokenExpira = DateTime.UtcNow.AddSeconds(double.TryParse(data?.expiresIn, out var segundos) ? segundos : 3600);
            }
            else
            {
                // Read methods swallow this exception, while write methods pass it to their
                // callers.
                throw new Exception("Falha ao autenticar no Firebase");
            }
        }

        /// <summary>
        /// Property names match the sign-in response fields exactly, because deserialization uses
        /// the default case-sensitive matching.
        /// </summary>
        private class FirebaseAuthResponse { public string? idToken { get; set; } public string? expiresIn { get; set; } }

        /// <summary>
        /// Recupera todos os logs do nó /Logs no Firebase, como dicionário: chaveLog -> campo "dados".
        /// Deserializa manualmente em Dictionary<string, FirebaseLogEntry>.
        /// </summary>
        public async Task<Dictionary<string, string>> GetLogsAsync(string deviceId)
        {
            // Returns log key to trimmed "dados" text and never throws.
            try
            {
                // Autentica
                await AutenticarAsync().ConfigureAwait(false);

                string macSan;

                if (_state.ModoDemonstracao)
                {
                    // sempre o nó de demonstração quando em modo demo
                    macSan = "Google";
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(deviceId))
                        return new Dictionary<string, string>();
                    macSan = deviceId.ToUpper();
                    if (string.IsNullOrEmpty(macSan))
                        return new Dictionary<string, string>();
                }

                // Ex.: .../termostatos/{Mac}/Logs.json?auth={id_token}
                var url = $"{FirebaseBaseUrl}termostatos/{macSan}/Logs.json?auth={_idToken}";
                var resp = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return new Dictionary<string, string>();

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The REST API answers the literal null for a node that does not exist.
                if (string.IsNullOrWhiteSpace(body) || body == "null")
                    return new Dictionary<string, string>();

                // DESERIALIZAÇÃO “à mão” em Dictionary<string, FirebaseLogEntry>
                var rawDict = JsonSerializer.Deserialize<Dictionary<string, FirebaseLogEntry>>(body);
                if (rawDict == null)
                    return new Dictionary<string, string>();

                var result = new Dictionary<string, string>(rawDict.Count);
                foreach (var kvp in rawDict)
                {
                    // Trim em cada campo 'dados'
                    var valor = kvp.Value?.Dados?.Trim() ?? string.Empty;
                    result[kvp.Key] = valor;
                }

                return result;
            }
            catch (Exception)
            {
                return new Dictionary<string, string>();
            }
        }

        // classe auxiliar apenas aqui dentro do FirebaseService
        private class FirebaseLogEntry
        {
            /// <summary>
            /// The attribute is needed because default deserialization is case-sensitive and the
            /// field is lower-case.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("dados")]
            public string Dados { get; set; } = string.Empty;
        }


        /// <summary>
        /// Exclui (DELETE) o nó /Logs inteiro do termostato indicado por deviceId.
        /// </summary>
        public async Task DeleteTodosLogsAsync(string deviceId)
        {


            // 1) Autentica
            await AutenticarAsync().ConfigureAwait(false);

            // In demo mode deviceId is ignored and the demo node's logs are deleted.
            string macSan;

            if (_state.ModoDemonstracao)
            {
                // sempre o nó de demonstração quando em modo demo
                macSan = "Google";
            }
            else
            {
                if (string.IsNullOrWhiteSpace(deviceId))
                    throw new InvalidOperationException("DeviceId inválido.");

                macSan = deviceId.ToUpper();
                if (string.IsNullOrEmpty(macSan))
                    throw new InvalidOperationException("MAC inválido.");
            }

            // 4) Monta URL de DELETE diretamente no nó /Logs
            //    .../termostatos/{Mac}/Logs.json?auth={id_token}
            var delUrl = $"{FirebaseBaseUrl}termostatos/{macSan}/Logs.json?auth={_idToken}";
            var resp = await _httpClient.DeleteAsync(delUrl).ConfigureAwait(false);
            // Failure throws, and so does a blank deviceId outside demo mode.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"Erro ao excluir logs: {resp.StatusCode}");

        }

    }
}
