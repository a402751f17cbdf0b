using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Termostato.Tests;

/// <summary>
/// The Firebase stand-in (stubs/FirebaseServer) on a free loopback port with a temp data file;
/// the test puts data there as the device would upload it.
/// </summary>
public sealed class FirebaseLocal : IDisposable
{
    public const string Mac = "A1:B2:C3:D4:E5:F6";

    readonly Process _process;
    readonly string _dir = Directory.CreateTempSubdirectory("firebase-").FullName;
    readonly HttpClient _http = new();
    readonly string _senha;

    public string Url { get; }

    /// <param name="validadeToken">How long an idToken lasts, in seconds (Firebase: 3600).</param>
    public FirebaseLocal(string senha = "YOUR_FIREBASE_PASSWORD", int validadeToken = 3600)
    {
        _senha = senha;
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(PhoneSession.Root, "stubs/FirebaseServer/bin", configuration, "net10.0/FirebaseServer.dll");
        var info = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", "http://127.0.0.1:0", "--data", Path.Combine(_dir, "firebase.json"), "--password", senha,
                "--token-seconds", validadeToken.ToString() },
            RedirectStandardOutput = true,
            WorkingDirectory = _dir,
        };
        _process = Process.Start(info)!;
        var url = new TaskCompletionSource<string>();
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Trim() is { } line && line.StartsWith("Now listening on: "))
                url.TrySetResult(line["Now listening on: ".Length..] + "/");
        };
        _process.BeginOutputReadLine();
        Url = url.Task.Wait(30000) ? url.Task.Result : throw new TimeoutException("the Firebase stand-in did not start");
    }

    /// <summary>A fresh idToken for each call, so a short token lifetime never gets in the test's way.</summary>
    string Token()
    {
        var login = _http.PostAsJsonAsync(Url + "v1/accounts:signInWithPassword?key=YOUR_FIREBASE_API_KEY",
            new { email = "app-account@mail.example", password = _senha }).Result;
        return JsonDocument.Parse(login.Content.ReadAsStringAsync().Result).RootElement.GetProperty("idToken").GetString();
    }

    /// <summary>The phone's settings that point the app at this server (and keep Bluetooth off, so Início uses the cloud).</summary>
    public Dictionary<string, string> Ambiente => new()
    {
        ["FIREBASE_BASE_URL"] = Url, ["FIREBASE_AUTH_URL"] = Url, ["PHONE_BLUETOOTH"] = "off",
    };

    public void Put(string path, string json)
        => _http.PutAsync($"{Url}{path}.json?auth={Token()}", new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    public string Get(string path) => _http.GetStringAsync($"{Url}{path}.json?auth={Token()}").Result;

    /// <summary>The device's Principal/dados reading, taken that many seconds ago.</summary>
    public void Leitura(string mac, string valores, int segundosAtras = 0)
        => Put($"termostatos/{mac}/Principal/dados", $"\"{valores}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds() - segundosAtras}\"");

    /// <summary>A phone data folder whose app has already saved the thermostat as its default.</summary>
    public static void TermostatoSalvo(string dataDir)
        => PhoneSession.Salvos(dataDir, PhoneSession.Salvar("Privelor_A1B2C3D4E5F6"));

    /// <summary>Polls the server until the value at path satisfies the condition; returns it.</summary>
    public string Aguardar(string path, Func<string, bool> condicao)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        string valor;
        while (!condicao(valor = Get(path)))
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"{path} is still {valor}");
            Thread.Sleep(200);
        }
        return valor;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill(entireProcessTree: true);
        _process.Dispose();
        _http.Dispose();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
