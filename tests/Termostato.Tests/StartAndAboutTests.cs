/*
 * Starts the phone with no environment and no saved thermostat, checks Início, the disabled menus,
 * the notification channels and the About page, and then ends the app with quit.
 */
namespace Termostato.Tests;

/// <summary>Jobs 1 (Start) and 13 (About) of JOBS.md, through the phone as a user would.</summary>
public class StartAndAboutTests
{
    [Fact]
    public void IniciarMostraInicioComOsMenusDoTermostatoDesabilitados()
    {
        using var phone = new PhoneSession();

        // Startup holds only what was printed before the first prompt, which includes the push
        // topic subscription.
        Assert.Contains("[push] inscrito no tópico all", phone.Startup);
        var screen = phone.WaitFor("Procure um Termostato no Menu");
        Assert.Contains("== Início ==", screen);

        var menu = phone.Send("menu").Split('\n', StringSplitOptions.TrimEntries);
        foreach (var item in new[] { "Configurar", "Calibrar Temperatura", "Tipo de Funcionamento", "Habilitar o Wi-Fi", "Testar Funcionamento" })
            Assert.Contains(item + " (desabilitado)", menu);
        Assert.Contains("Sobre", menu);

        var channels = phone.Send("channels");
        // These are the same channel names the push test plays as sounds.
        foreach (var channel in new[] { "alerta2:", "voltou:", "default:" })
            Assert.Contains(channel, channels);
    }

    [Fact]
    public void SobreMostraSuaPaginaEVoltarRetornaAoInicio()
    {
        using var phone = new PhoneSession();

        phone.Send("menu Sobre");
        Assert.Contains("Termostato Privelor", phone.WaitFor("== Sobre =="));

        phone.Send("back");
        phone.WaitFor("== Início ==");

        phone.Send("quit");
        // quit must end the process; WaitForExit allows it 10 s.
        Assert.True(phone.WaitForExit());
    }
}
