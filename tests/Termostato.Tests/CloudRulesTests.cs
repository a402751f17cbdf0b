/*
 * Tests the cloud rules one at a time: a damaged reading on Início, the text and color for the
 * time since a reading, the text of a gap between logs, the bands of the Sintético charts, and
 * what a wrong password does. Some tests call the app's helpers directly with fixed inputs. Others
 * go through the phone and the local Firebase server as in the job tests.
 */
using Privelor.Helpers;
using static Termostato.Tests.PhoneSession;

namespace Termostato.Tests;

/// <summary>Regras dos trabalhos da nuvem: leitura do Início, tempo desde a leitura, intervalos, faixas do Sintético, senha errada.</summary>
public class CloudRulesTests
{
    const string Mac = FirebaseLocal.Mac;

    [Fact]
    public void InicioAguentaCampoEstragadoEMantemOStatus()
    {
        using var firebase = new FirebaseLocal();
        // The reading has its eighth field, the Unix time, replaced by "xx".
        firebase.Put($"termostatos/{Mac}/Principal/dados", "\"375|600|376|620|08|02|0|xx\"");
        using var phone = new PhoneSession(firebase.Ambiente, FirebaseLocal.TermostatoSalvo);

        // Hora ilegível: os valores aparecem e o status fica "Conectado via Wi-Fi" em vermelho.
        Assert.Contains("\"37,5 °C\"", phone.WaitFor("\"Conectado via Wi-Fi\" [cor=#FF0000]"));

        // Temperatura ilegível: nada quebra e o status segue a hora da leitura.
        firebase.Leitura(Mac, "3x5|610|376|620|08|02|0");
        // With a readable time the status goes back to the "Há …" form.
        phone.WaitFor("Conectado via Wi-Fi – Há");
        firebase.Leitura(Mac, "380|610|376|620|08|02|0");
        // A good reading after the bad one still shows, so the bad one did not stop the updates.
        phone.WaitFor("\"38,0 °C\"");
    }

    [Fact]
    public void TempoDesdeALeituraMudaDeFaixaEmUmMinutoUmaHoraEUmDia()
    {
        // Longe da virada do segundo, para o helper contar os mesmos segundos que o teste.
        while (DateTime.UtcNow.Millisecond > 700)
            Thread.Sleep(20);
        // Read once, so each case's time is exact relative to the same instant the helper compares
        // against.
        var agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The cases sit on each boundary: under 60 s it shows seconds in green, from 60 s minutes
        // and seconds in orange, from 3600 s hours in red, and from 86400 s days in red. For
        // example, 90000 s is one day plus 3600 s, so it shows 1d 01h.
        var casos = new (int Atras, string Texto, Color Cor)[]
        {
            (0, "0s", Colors.GreenYellow), (59, "59s", Colors.GreenYellow),
            (60, "1m 00s", Colors.Orange), (3599, "59m 59s", Colors.Orange),
            (3600, "1h 00m", Colors.Red), (86399, "23h 59m", Colors.Red),
            (86400, "1d 00h", Colors.Red), (90000, "1d 01h", Colors.Red),
        };
        foreach (var (atras, texto, cor) in casos)
            Assert.Equal(("Conectado via Wi-Fi – Há " + texto, cor), TimeAgoHelper.FormatTimeAgo(agora - atras));
    }

    [Fact]
    public void IntervaloSemLogEmMinutosHorasDiasMesesEAnos()
    {
        // 59 s is still under a minute, 30 days is the first month, and 364 days gives 12 months.
        // Only 365 days becomes a year.
        var casos = new (TimeSpan Gap, string Texto)[]
        {
            (TimeSpan.FromSeconds(59), "Intervalo inferior a 1 minuto"),
            (TimeSpan.FromMinutes(59), "Intervalo sem log: 59 min"),
            (TimeSpan.FromMinutes(60), "Intervalo sem log: 1h 0m"),
            (new TimeSpan(3, 2, 0), "Intervalo sem log: 3h 2m"),
            (TimeSpan.FromHours(24), "Intervalo sem log: 1d 0h"),
            (new TimeSpan(29, 23, 0, 0), "Intervalo sem log: 29d 23h"),
            (TimeSpan.FromDays(30), "Intervalo sem log: 1 mês(es)"),
            (TimeSpan.FromDays(364), "Intervalo sem log: 12 mês(es)"),
            (TimeSpan.FromDays(365), "Intervalo sem log: 1 ano(s)"),
        };
        foreach (var (gap, texto) in casos)
            Assert.Equal(texto, new GapItem(gap, DateTime.Now).GapFormatado);
    }

    [Fact]
    public void SinteticoPoeCadaLeituraDoLimiteNaFaixaMaisPertoDoSetpoint()
    {
        using var firebase = new FirebaseLocal();
        // Temperatura com setpoint 37,6: -1,2 -1,1 -0,8 -0,5 +0,5 +0,8 +1,1 +1,2.
        // Umidade: -5,3 e -5,1 do setpoint 60,2; +5,1 e +5,2 do 56,1; quatro no setpoint.
        var temperaturas = new[] { 364, 365, 368, 371, 381, 384, 387, 388 };
        // Each entry is humidity, temperature setpoint and humidity setpoint, all in tenths.
        var umidades = new[] { "549|376|602", "551|376|602", "612|376|561", "613|376|561", "600|376|600", "600|376|600", "600|376|600", "600|376|600" };
        var agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Builds eight logs 10 minutes apart, each joining a temperature, its humidity triple and
        // the fixed trailing fields.
        firebase.Put($"termostatos/{Mac}/Logs", "{" + string.Join(",", temperaturas.Select((t, i) =>
            $"\"{agora - 600 * i}\": {{\"dados\": \"{t}|{umidades[i]}|08|02|0\"}}")) + "}");
        using var phone = new PhoneSession(firebase.Ambiente, FirebaseLocal.TermostatoSalvo);

        phone.Send("menu Logs");
        // The list must hold all eight logs before the Sintético tab is tapped.
        phone.Send("tap " + Numero(phone.WaitFor("Últimos 8 registros"), "\"Sintético\""));
        var screen = phone.WaitFor("[gráfico Muito Baixa");
        // Each reading is 1/8, or 12,5 %. The two ±0,5 readings make Normal 25 %, ±0,8 land in
        // Abaixo/Acima, ±1,1 in Baixa/Alta, and only ±1,2 reach the outer bands.
        Assert.Contains("[gráfico Muito Baixa=12,5%, Baixa=12,5%, Abaixo do Normal=12,5%, Normal=25,0%, Acima do Normal=12,5%, Alta=12,5%, Muito Alta=12,5%]", screen);
        // The -5,1 and +5,1 readings join the four at the setpoint in Normal, 6 of 8 = 75 %. Only
        // -5,3 and +5,2 fall outside.
        Assert.Contains("[gráfico Baixa=12,5%, Normal=75,0%, Alta=12,5%]", screen);
    }

    [Fact]
    public void SenhaErradaOInicioNaoTemDadosESalvarDizFalhaAoAutenticar()
    {
        // The server is started with a password other than the default, so the app's sign-in
        // fails.
        using var firebase = new FirebaseLocal(senha: "outra-senha");
        // FirebaseLocal signs in with the server's own password, so the reading exists even though
        // the app cannot fetch it.
        firebase.Leitura(Mac, "375|600|376|620|08|02|0");
        using var phone = new PhoneSession(firebase.Ambiente, FirebaseLocal.TermostatoSalvo);

        phone.WaitFor("\"Não foi possível recuperar dados.\"");
        phone.Send("menu Minhas Chocas");
        phone.Send("tap " + Numero(phone.WaitFor("[botão add.png]"), "[botão add.png]"));
        phone.Send("tap " + Numero(phone.WaitFor("[botão Salvar]"), "[botão Salvar]"));
        // Saving fails with the authentication message, not a generic error.
        phone.WaitFor("[alerta] Erro ao salvar: Falha ao autenticar no Firebase");
    }
}
