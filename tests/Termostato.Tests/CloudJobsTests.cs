/*
 * Drives the phone app in its own process with text commands (menu, tap, type, date, answer, back,
 * screen) against a local Firebase server process. The tests check both what the screen prints and
 * the JSON the server holds. Each test opens its own server and phone in using declarations, so
 * both processes are killed at the end even when an assert fails. Data is put on the server under
 * the thermostat's MAC before or while the phone runs, much as the device would upload it.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using static Termostato.Tests.PhoneSession;

namespace Termostato.Tests;

/// <summary>Jobs 3, 10, 11, 12 and 14 of JOBS.md (the cloud), through the phone, with the Firebase stand-in.</summary>
public class CloudJobsTests
{
    /// <summary>
    /// This is the MAC that TermostatoSalvo derives from the saved name's last twelve characters,
    /// so paths under it are the ones the saved thermostat reads.
    /// </summary>
    const string Mac = FirebaseLocal.Mac;

    /// <summary>The number of the first screen element whose line holds the text, plus depois.</summary>
    [Fact]
    public void WifiMostraALeituraDaNuvemESoOsMenusDaNuvem()
    {
        // A 2-second token lifetime makes the app's idToken expire during the test, so its sign-in
        // has to happen again.
        using var firebase = new FirebaseLocal(validadeToken: 2);
        // The first four fields are tenths: 375 shows as 37,5 °C and 620 as Desejada: 62,0 %.
        // Leitura appends a Unix time 30 s in the past.
        firebase.Leitura(Mac, "375|600|376|620|08|02|0", segundosAtras: 30);
        using var phone = new PhoneSession(firebase.Ambiente, FirebaseLocal.TermostatoSalvo);

        var screen = phone.WaitFor("Conectado via Wi-Fi – Há");
        // The group captures the seconds shown, and the color must be #ADFF2F, the green used
        // under one minute.
        var status = Regex.Match(screen, @"Conectado via Wi-Fi – Há (\d+)s"" \[cor=#ADFF2F\]");
        // The reading was stamped 30 s back, and startup plus polling add a few seconds, so 30 to
        // 44 is accepted.
        Assert.True(status.Success && int.Parse(status.Groups[1].Value) is >= 30 and < 45, screen);
        foreach (var valor in new[] { "\"37,5 °C\"", "\"60,0 %\"", "\"Desejada: 37,6 °C\"", "\"Desejada: 62,0 %\"" })
            Assert.Contains(valor, screen);

        // TrimEntries strips the indentation, so each menu item compares as an exact string.
        var menu = phone.Send("menu").Split('\n', StringSplitOptions.TrimEntries);
        foreach (var item in new[] { "Logs", "Meus Termostatos", "Minhas Chocas" })
            Assert.Contains(item, menu);
        foreach (var item in new[] { "Configurar", "Calibrar Temperatura", "Tipo de Funcionamento", "Habilitar o Wi-Fi", "Testar Funcionamento" })
            Assert.Contains(item + " (desabilitado)", menu);

        // O token do app já venceu (aqui em 2 s): a leitura seguinte entra de novo e chega.
        firebase.Leitura(Mac, "380|600|376|620|08|02|0");
        // Seeing 38,0 proves the later reading got through after the short token lifetime ran out.
        phone.WaitFor("\"38,0 °C\"");
    }

    [Fact]
    public void LogsDoMaisNovoAoMaisVelhoComIntervaloEExcluirTodosApagaONo()
    {
        using var firebase = new FirebaseLocal();
        var agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The logs are 10 min, 20 min and 20 min plus 182 min old. Only the last two are 182 min
        // apart, which is 3h 2m. The $$ raw string leaves single braces as JSON and uses {{ }} for
        // interpolation.
        firebase.Put($"termostatos/{Mac}/Logs", $$"""
            { "{{agora - 600}}": {"dados": "375|600|376|620|08|02|0"}, "{{agora - 1200}}": {"dados": "372|600|376|620|08|02|0"},
              "{{agora - 1200 - 182 * 60}}": {"dados": "369|600|376|620|08|02|0"} }
            """);
        using var phone = new PhoneSession(firebase.Ambiente, FirebaseLocal.TermostatoSalvo);

        phone.Send("menu Logs");
        // Waits for the list to show all three logs, then taps the line numbered for the Logs tab.
        phone.Send("tap " + Numero(phone.WaitFor("Últimos 3 registros"), "\"Logs\""));
        var screen = phone.WaitFor("Intervalo sem log: 3h 2m");
        // Since the indices must be ascending and the first must be at least zero, none can be -1.
        // So the newest log comes first and the gap line sits between 37,2 and 36,9.
        var ordem = new[] { "Temperatura: 37,5", "Temperatura: 37,2", "Intervalo sem log", "Temperatura: 36,9" }.Select(t => screen.IndexOf(t)).ToList();
        Assert.True(ordem[0] >= 0 && ordem.SequenceEqual(ordem.Order()), screen);
        // The 10-minute gap between the two newest logs gets no line; only the 3h 2m one does.
        Assert.Single(Regex.Matches(screen, "Intervalo"));

        phone.Send("tap " + Numero(screen, "[botão Excluir todos]"));
        phone.WaitFor("Deseja realmente excluir TODOS os logs");
        phone.Send("answer Sim");
        phone.WaitFor("== Início ==");
        // The server answers "null" for a path with no data, so the whole Logs node was removed.
        Assert.Equal("null", firebase.Get($"termostatos/{Mac}/Logs"));
    }

    [Fact]
    public void ChocaNovaEditadaEExcluidaNoServidor()
    {
        using var firebase = new FirebaseLocal();
        using var phone = new PhoneSession(firebase.Ambiente, FirebaseLocal.TermostatoSalvo);
        var chocas = $"termostatos/{Mac}/Chocas";

        phone.Send("menu Minhas Chocas");
        phone.Send("tap " + Numero(phone.WaitFor("[botão add.png]"), "[botão add.png]"));
        var screen = phone.WaitFor("[botão Salvar]");
        // Numero with depois 1 takes the element numbered right after the label, which is the
        // label's input field.
        phone.Send($"type {Numero(screen, "\"Espécie\"", 1)} Galinha");
        phone.Send($"date {Numero(screen, "\"Data Inicial\"", 1)} 01/03/2026");
        phone.Send($"type {Numero(screen, "\"Dias de Incubação\"", 1)} 21");
        phone.Send($"type {Numero(screen, "\"Total de Ovos\"", 1)} 12");
        phone.Send("tap " + Numero(screen, "[botão Salvar]"));
        // Aguardar polls the server for up to 15 s until the saved choca shows up.
        var salva = firebase.Aguardar(chocas, v => v.Contains("Galinha"));
        Assert.Contains("\"nascimento\":\"22/03/2026\"", salva);
        // Single also checks that exactly one choca exists under Chocas; its key is the id the
        // edit must keep.
        var id = JsonDocument.Parse(salva).RootElement.EnumerateObject().Single().Name;

        phone.Send("back");
        phone.Send("tap " + Numero(phone.WaitFor("\"Galinha\""), "\"Galinha\""));
        // "] Galinha" appears on the form opened for an existing choca, not on the list entry.
        screen = phone.WaitFor("] Galinha");
        phone.Send($"type {Numero(screen, "\"Total de Ovos\"", 1)} 15");
        phone.Send("tap " + Numero(screen, "[botão Salvar]"));
        var editada = firebase.Aguardar(chocas, v => v.Contains("\"totalOvos\":\"15\""));
        // The key is unchanged after editing, so Salvar overwrote the choca instead of adding
        // another.
        Assert.Equal(id, JsonDocument.Parse(editada).RootElement.EnumerateObject().Single().Name);

        phone.Send("tap " + Numero(screen, "[botão Excluir]"));
        phone.WaitFor("Deseja realmente excluir esta choca?");
        phone.Send("answer Sim");
        // Deleting the only choca leaves the whole Chocas node empty on the server.
        firebase.Aguardar(chocas, v => v == "null");

        // Excluída em outro celular depois de listada: abri-la avisa e volta, em vez de um
        // formulário em branco que Salvar gravaria por cima.
        firebase.Put($"{chocas}/outra", """{"especie": "Pato", "totalOvos": "8"}""");
        phone.Send("back");
        phone.Send("menu Minhas Chocas");
        screen = phone.WaitFor("\"Pato\"");
        // The choca is removed on the server after the list has shown it, so the phone opens an
        // entry it no longer finds.
        firebase.Put($"{chocas}/outra", "null");
        phone.Send("tap " + Numero(screen, "\"Pato\""));
        phone.WaitFor("[alerta] Erro ao carregar: Não foi possível carregar esta choca.");
        phone.Send("answer OK");
        phone.WaitFor("[botão add.png]");
        // Nothing was written back after the warning, so Chocas is still empty.
        Assert.Equal("null", firebase.Get(chocas));
    }

    [Fact]
    public void DemonstracaoLeONoGoogleENaoSalva()
    {
        using var firebase = new FirebaseLocal();
        // Demo data lives under the Google path instead of a MAC. The phone here has no saved
        // thermostat.
        firebase.Leitura("Google", "372|550|375|600|10|01|0");
        firebase.Put("termostatos/Google/Chocas/demo1", """{"especie": "Codorna", "totalOvos": "20"}""");
        // This snapshot of the whole database is compared at the end to prove that nothing was
        // written.
        var antes = firebase.Get("");
        using var phone = new PhoneSession(firebase.Ambiente);

        phone.Send("menu Modo demonstração");
        phone.Send("tap " + Numero(phone.WaitFor("[botão Entrar"), "[botão Entrar"));
        var screen = phone.WaitFor("\"37,2 °C\"");
        Assert.Contains("\"Modo Demonstração\"", screen);
        Assert.Contains("\"Desejada: 60,0 %\"", screen);
        // In demo mode no menu item is marked disabled.
        Assert.DoesNotContain("(desabilitado)", phone.Send("menu"));

        phone.Send("menu Minhas Chocas");
        phone.Send("tap " + Numero(phone.WaitFor("\"Codorna\""), "\"Codorna\""));
        screen = phone.WaitFor("] Codorna");
        phone.Send("tap " + Numero(screen, "[botão Salvar]"));
        phone.WaitFor("[alerta] Modo Demonstração: No modo demonstração não é possível salvar");
        // Salvar only showed the alert; the database matches the snapshot taken before the phone
        // started.
        Assert.Equal(antes, firebase.Get(""));
    }

    [Fact]
    public void PushGuardaOTokenMostraOAlertaComSomEAbreOsLogs()
    {
        using var firebase = new FirebaseLocal();
        using var phone = new PhoneSession(firebase.Ambiente, FirebaseLocal.TermostatoSalvo);

        // The phone writes its push token to push.json in its data folder. The app must upload
        // that same token.
        var token = JsonDocument.Parse(File.ReadAllText(Path.Combine(phone.DataDir, "push.json"))).RootElement.GetProperty("token").GetString();
        // The token is stored as a JSON string, hence the quotes in the expected value.
        firebase.Aguardar($"termostatos/{Mac}/Notificacao/fcmToken", v => v == $"\"{token}\"");

        // A known sound name is played as given.
        Assert.Contains("[som] tocando voltou", phone.Send("notify title=Alerta;body=Temperatura alta;sound=voltou;navigateTo=logs"));
        phone.WaitFor("[alerta] Alerta: Temperatura alta [OK]");
        phone.Send("answer OK");
        // An unknown sound name, here sirene, plays alerta2 instead.
        Assert.Contains("[som] tocando alerta2", phone.Send("notify title=Outra;body=Som desconhecido;sound=sirene"));
        phone.WaitFor("[alerta] Outra: Som desconhecido [OK]");
        phone.Send("answer OK");

        Assert.Contains("1. title=Alerta;", phone.Send("notifications"));
        // Opening the first notification follows its navigateTo=logs, so the Logs screen opens.
        phone.Send("open 1");
        Assert.Contains("== Logs ==", phone.WaitFor("\"Logs\" [cor=#FFFFFF]"));

        // Voltar fecha a tela e o app é aberto de novo no mesmo processo: um só alerta e um só som.
        phone.Send("back");
        phone.WaitFor("== Início ==");
        phone.Send("back");
        phone.Send("launch");
        // After the relaunch only one "tocando" line is printed, so the notification handler was
        // not registered a second time.
        Assert.Single(Regex.Matches(phone.Send("notify title=De novo;body=Reaberto"), "tocando"));
    }
}
