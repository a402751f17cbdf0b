using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Salvo = Privelor.Models.Termostato;

namespace Termostato.Tests;

/// <summary>
/// The phone stand-in (stubs/Phone) in a process of its own, so MAUI's statics are fresh for each
/// test: its data folder is a new temp folder (prepare its files before the start), commands are
/// typed to it and their output is read up to the next prompt.
/// </summary>
public sealed class PhoneSession : IDisposable
{
    public static string Root { get; } = FindRoot();

    readonly Process _process;
    readonly StringBuilder _output = new();
    int _read;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("phone-").FullName;

    /// <summary>What the phone printed while the app started, up to the first prompt.</summary>
    public string Startup { get; }

    public PhoneSession(IDictionary<string, string> environment = null, Action<string> prepareDataDir = null)
    {
        prepareDataDir?.Invoke(DataDir);
        // The tests build Phone in their own configuration (bin/<Configuration>/net10.0).
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var info = new ProcessStartInfo("dotnet", Path.Combine(Root, "stubs/Phone/bin", configuration, "net10.0/Phone.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = DataDir,
        };
        info.Environment["PHONE_DATA_DIR"] = DataDir;
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            info.Environment[name] = value;
        _process = Process.Start(info)!;
        _process.ErrorDataReceived += (_, e) => Append(e.Data);
        Read(_process.StandardOutput);
        _process.BeginErrorReadLine();
        Startup = ReadToPrompt();
    }

    void Read(StreamReader output) => Task.Run(() =>
    {
        var buffer = new char[4096];
        int n;
        while ((n = output.Read(buffer, 0, buffer.Length)) > 0)
            lock (_output) _output.Append(buffer, 0, n);
    });

    void Append(string line)
    {
        if (line != null)
            lock (_output) _output.Append(line).Append('\n');
    }

    /// <summary>All the phone has printed so far.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>Types a command; returns what it printed (or all that is left once the phone has exited).</summary>
    public string Send(string command)
    {
        _process.StandardInput.WriteLine(command);
        return ReadToPrompt();
    }

    string ReadToPrompt()
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            lock (_output)
            {
                var text = _output.ToString(_read, _output.Length - _read);
                var prompt = text.StartsWith("> ") ? 0 : text.IndexOf("\n> ", StringComparison.Ordinal);
                if (prompt >= 0)
                {
                    _read += prompt + (prompt == 0 ? 2 : 3);
                    return text[..prompt];
                }
                if (_process.HasExited && _process.WaitForExit(1000))
                {
                    _read = _output.Length;
                    return text;
                }
            }
            Thread.Sleep(20);
        }
        throw new TimeoutException("the phone printed no prompt; it printed:\n" + _output);
    }

    /// <summary>Repeats `screen` until its output holds the text; returns that screen.</summary>
    public string WaitFor(string text, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        string screen;
        while (!(screen = Send("screen")).Contains(text))
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"\"{text}\" did not appear; the screen is:\n{screen}");
            Thread.Sleep(200);
        }
        return screen;
    }

    public bool WaitForExit() => _process.WaitForExit(10000);

    /// <summary>The number of the screen line holding the text (the first, or the last), plus depois.</summary>
    public static string Numero(string tela, string texto, int depois = 0, bool ultimo = false)
    {
        var linhas = tela.Split('\n').Where(l => l.Contains(texto) && char.IsDigit(l[0]));
        return (int.Parse((ultimo ? linhas.Last() : linhas.First()).Split('.')[0]) + depois).ToString();
    }

    /// <summary>A thermostat as the app saves it when picked: MAC from its name, BleGuid its Plugin.BLE Id.</summary>
    public static Salvo Salvar(string nome)
    {
        var mac = string.Join(":", nome[^12..].Chunk(2).Select(par => new string(par)));
        return new Salvo { Id = mac, DeviceAddress = mac, Name = nome, Apelido = nome, BleGuid = "00000000-0000-0000-0000-" + nome[^12..].ToLowerInvariant() };
    }

    /// <summary>A data folder whose app has already saved these thermostats, the first as its default.</summary>
    public static void Salvos(string pasta, params Salvo[] salvos)
        => File.WriteAllText(Path.Combine(pasta, "preferences.json"), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["DeviceId"] = salvos[0].Id, ["DeviceName"] = salvos[0].Name, ["SavedThermostats"] = JsonSerializer.Serialize(salvos),
        }));

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill(entireProcessTree: true);
        _process.Dispose();
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Termostato.slnx")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("Termostato.slnx not found above " + AppContext.BaseDirectory);
        return dir.FullName;
    }
}
