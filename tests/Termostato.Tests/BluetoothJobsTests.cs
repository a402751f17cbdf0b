/*
 * Drives the app's Bluetooth screens end to end. Each phone fact writes a devices file and,
 * optionally, saved thermostats into a PhoneSession's data folder, then sends menu, tap, type,
 * answer and back commands and waits for screen text. A command the app writes is proved only by
 * the thermostat's "[name] recebeu ..." line in the phone output, which Ate polls for. The frame
 * the thermostat notifies back is proved by the values the screens then show. The last facts build
 * BluetoothService and view models directly, with Gravador recording each write.
 */
using System.Text;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Privelor.Services;
using Privelor.ViewModels;
using Salvo = Privelor.Models.Termostato;
using static Termostato.Tests.PhoneSession;

namespace Termostato.Tests;

/// <summary>Jobs 2 and 4 to 9 of JOBS.md through the phone, and the rules where Bluetooth faults would hide.</summary>
public class BluetoothJobsTests
{
    /// <summary>
    /// Each name ends in twelve hex digits, from which the device code builds both the Id and the
    /// colon-separated address. Screens shorten them to the last four digits, as in Privelor_E5F6
    /// and Privelor_0E0F.
    /// </summary>
    const string A = "Privelor_A1B2C3D4E5F6", B = "Privelor_0A0B0C0D0E0F";

    // The fone first: by the time the thermostat is listed, the fone has been found and left out.
    const string Dispositivos = """
        [{ "name": "Fone JBL", "address": "11:22:33:44:55:66" },
         { "name": "Privelor_A1B2C3D4E5F6", "temperatura": 37.5, "umidade": 60, "setpointTemperatura": 37.7,
           "setpointUmidade": 60, "motorParado": 8, "motorLigado": 2 },
         { "name": "Privelor_0A0B0C0D0E0F", "temperatura": 35.1, "umidade": 45, "setpointTemperatura": 36,
           "setpointUmidade": 50, "motorParado": 6, "motorLigado": 3 }]
        """;

    [Fact]
    public void ProcurarListaSoOTermostatoETocarNeleSalvaEConectaEComRadioDesligadoPedeParaAtivar()
    {
        // With nothing saved and the radio on, the list must leave out the headphones. One tap
        // both saves the thermostat, as DeviceId A1:B2:C3:D4:E5:F6 and the Guid ending in the same
        // digits, and connects to it.
        using (var phone = Celular())
        {
            phone.Send("menu Procurar Termostato");
            var tela = phone.WaitFor(A);
            Assert.DoesNotContain("Fone JBL", tela);

            phone.Send("tap " + Numero(tela, A));
            tela = phone.WaitFor("Conectado com Privelor_E5F6");
            // The first frame carries 375, 600 and 377 in its tenths fields with no difference,
            // and the screen shows them with a decimal comma.
            Assert.Contains("\"37,5 °C\"", tela);
            Assert.Contains("\"Desejada: 37,7 °C\"", tela);
            Assert.Contains("\"60,0 %\"", tela);
            var preferencias = File.ReadAllText(Path.Combine(phone.DataDir, "preferences.json"));
            Assert.Contains("\"DeviceId\": \"A1:B2:C3:D4:E5:F6\"", preferencias);
            Assert.Contains("00000000-0000-0000-0000-a1b2c3d4e5f6", preferencias);
        }

        // In a second session with the radio off, the enable prompt comes once on opening and once
        // more for the search. After the second denial the screen shows the hint instead of asking
        // a third time.
        using (var phone = Celular(bluetooth: "off"))
        {
            // Já ao abrir, o Início pede o Bluetooth: permissões, depois o pedido de ativação.
            phone.WaitFor("BLUETOOTH_CONNECT, BLUETOOTH_SCAN");
            phone.Send("answer Permitir");
            phone.WaitFor("Um app quer ativar o Bluetooth.");
            phone.Send("answer Negar");
            phone.Send("menu Procurar Termostato");
            phone.WaitFor("Um app quer ativar o Bluetooth.");
            phone.Send("answer Negar");
            Assert.DoesNotContain("Um app quer ativar o Bluetooth.", phone.WaitFor("\"Ative o Bluetooth.\""));
        }
    }

    [Fact]
    public void MeusTermostatosGuardaOApelidoGerenciarTrocaOPadraoEExcluirRemove()
    {
        using var phone = Celular(salvos: [Salvar(A), Salvar(B)]);
        phone.WaitFor("Conectado com Privelor_E5F6");

        phone.Send("menu Meus Termostatos");
        var tela = phone.WaitFor("[botão Gerenciar]");
        // The first entry field is A's nickname. After Salvar and back, Início shows the nickname
        // before A's address.
        phone.Send($"type {Numero(tela, "[entrada")} Chocadeira grande");
        phone.Send("tap " + Numero(tela, "[botão Salvar]"));
        phone.Send("back");
        phone.WaitFor("Chocadeira grande A1:B2:C3:D4:E5:F6");

        phone.Send("menu Meus Termostatos");
        // With ultimo set, this picks the last Gerenciar button, which is B's. Confirming makes B
        // the default, and the app reconnects to it.
        phone.Send("tap " + Numero(phone.WaitFor("[botão Gerenciar]"), "[botão Gerenciar]", ultimo: true));
        phone.WaitFor($"\"{B}\" como padrão?");
        phone.Send("answer Sim");
        tela = phone.WaitFor("Conectado com Privelor_0E0F");
        Assert.Contains($"{B} 0A:0B:0C:0D:0E:0F", tela);
        Assert.Contains("\"Desejada: 36,0 °C\"", tela);
        // O anterior já não manda seus quadros ao app: Configurar mostra os setpoints do novo padrão.
        phone.Send($"reading {A} 37.5 60");
        phone.Send("menu Configurar");
        // Configurar still shows B's 36,0 rather than A's 37,7, so the reading sent to A above
        // produced no frame the app took in.
        phone.WaitFor("\"36,0 °C\"");

        phone.Send("menu Meus Termostatos");
        // The first Excluir button is A's. Once A is deleted, Meus Termostatos lists B alone.
        phone.Send("tap " + Numero(phone.WaitFor("[botão Excluir]"), "[botão Excluir]"));
        phone.WaitFor($"Deseja excluir o Termostato \"{A}\"?");
        phone.Send("answer Sim");
        phone.WaitFor("== Início ==");
        phone.Send("menu Meus Termostatos");
        Assert.DoesNotContain(A, phone.WaitFor(B));
    }

    [Fact]
    public void ConfigurarUmToqueNoMaisDaTemperaturaESalvarEnviaOsSetpointsEOQuadroSeguinteOsTraz()
    {
        using var phone = Celular(salvos: [Salvar(A)]);
        phone.WaitFor("Conectado com Privelor_E5F6");

        phone.Send("menu Configurar");
        var tela = phone.WaitFor("\"37,7 °C\"");
        // One tap on + steps 37,7 to 37,8. Salvar sends it with the other setpoints unchanged (60,
        // 8 and 2 from the devices file), and the next frame's 378 shows on Início as 37,8 °C.
        phone.Send("tap " + Numero(tela, "[botão +]"));
        Ate(phone, "tap " + Numero(tela, "[botão Salvar]"), $"[{A}] recebeu *|p|37.8!60!8!2|@");
        phone.WaitFor("\"Desejada: 37,8 °C\"");
    }

    [Fact]
    public void CalibrarEnviaATemperaturaDoTermometroEResetarZeraADiferenca()
    {
        using var phone = Celular(salvos: [Salvar(A)]);
        phone.WaitFor("Conectado com Privelor_E5F6");

        phone.Send("menu Calibrar Temperatura");
        var tela = phone.WaitFor("[botão Calibrar]");
        // With no difference applied yet, the screen offers no Resetar button.
        Assert.DoesNotContain("Resetar", tela);
        phone.Send("tap " + Numero(tela, "[botão +]"));
        // One tap on + makes the thermometer value 37.1, which the c command carries. The
        // thermostat keeps 37.1 − 37.5 = −0.4 as its difference, inside its ±5 limit.
        phone.Send("tap " + Numero(tela, "[botão Calibrar]"));
        phone.WaitFor("Deseja calibrar o termostato agora?");
        Ate(phone, "answer Sim", $"[{A}] recebeu *|c|37.1|@@");
        phone.WaitFor("\"37,1 °C\""); // 37,5 lidos menos 0,4 de diferença

        phone.Send("menu Calibrar Temperatura");
        // After a calibration the Resetar button appears. Its r command carries 0, the difference
        // is zeroed, and the shown temperature falls back to the raw 37,5.
        phone.Send("tap " + Numero(phone.WaitFor("[botão Resetar"), "[botão Resetar"));
        phone.WaitFor("Deseja resetar a calibração atual?");
        Ate(phone, "answer Sim", $"[{A}] recebeu *|r|0|@@");
        phone.WaitFor("\"37,5 °C\"");
    }

    [Fact]
    public void TipoDeFuncionamentoEnviaOTipoEEscureceOBotaoEscolhido()
    {
        using var phone = Celular(salvos: [Salvar(A)]);
        phone.WaitFor("Conectado com Privelor_E5F6");

        // On_Off is type 2 and PID is type 1. Each pass confirms, then reopens the screen to find
        // the chosen button drawn in black.
        foreach (var (botao, tipo) in new[] { ("Usando On_Off", 2), ("Usando PID", 1) })
        {
            phone.Send("menu Tipo de Funcionamento");
            phone.Send("tap " + Numero(phone.WaitFor(botao), botao));
            phone.WaitFor("Deseja mudar o tipo de funcionamento?");
            // Marking the output here limits the disconnect search to this pass, so the first
            // pass's lines cannot satisfy the second.
            var desde = phone.Output.Length;
            Ate(phone, "answer Sim", $"[{A}] recebeu *|t|{tipo}|@");
            phone.WaitFor("== Início ==");
            // Como nas outras telas, a conexão do comando é solta antes de voltar ao Início.
            var depois = phone.Output[desde..];
            // Searching from the first recebeu in the slice makes the disconnect count only if it
            // came after the command arrived.
            Assert.Contains($"[{A}] desconectado", depois[depois.IndexOf("recebeu")..]);
            phone.Send("menu Tipo de Funcionamento");
            phone.WaitFor($"[botão {botao}] [cor=#000000]");
        }
    }

    [Fact]
    public void HabilitarWifiTrazAsCredenciaisSalvasPedeOSsidEnviaEDesabilita()
    {
        var salvo = Salvar(A);
        salvo.NomeRede = "Casa";
        salvo.Senha = "abc123";
        using var phone = Celular(salvos: [salvo]);
        phone.WaitFor("Conectado com Privelor_E5F6");

        phone.Send("menu Habilitar o Wi-Fi");
        var tela = phone.WaitFor("[entrada \"Nome da rede (SSID)\"] Casa");
        Assert.Contains("[entrada \"Senha\"] abc123", tela);
        var ssid = Numero(tela, "[entrada \"Nome da rede");
        // A blank SSID is refused. A '|' is refused too, since the command separates its fields
        // with '|' and its values with '!'.
        phone.Send($"type {ssid} ");
        phone.Send("tap " + Numero(tela, "[botão Salvar]"));
        phone.WaitFor("[alerta] Erro: Digite o SSID.");
        phone.Send("answer OK");
        phone.Send($"type {ssid} Sitio|2");
        phone.Send("tap " + Numero(tela, "[botão Salvar]"));
        phone.WaitFor("[alerta] Erro: O SSID e a senha não podem conter '!' nem '|'.");
        phone.Send("answer OK");
        phone.Send($"type {ssid} Sitio");
        // The accepted command carries the SSID, the kept password and the MAC, and ends in |@@ as
        // w commands do.
        Ate(phone, "tap " + Numero(tela, "[botão Salvar]"), $"[{A}] recebeu *|w|Sitio!abc123!A1:B2:C3:D4:E5:F6|@@");

        phone.WaitFor("== Início ==");
        phone.Send("menu Habilitar o Wi-Fi");
        phone.Send("tap " + Numero(phone.WaitFor("[botão Desabilitar]"), "[botão Desabilitar]"));
        phone.WaitFor("Tem certeza que deseja desabilitar o Wi-Fi?");
        Ate(phone, "answer Sim", $"[{A}] recebeu *|d|0|@@");
    }

    [Fact]
    public void TestarFuncionamentoAcionaCadaSaida()
    {
        using var phone = Celular(salvos: [Salvar(A)]);
        phone.WaitFor("Conectado com Privelor_E5F6");

        // Each button maps to one output letter, sent as a single-value command ending in |@. The
        // thermostat only prints that it is testing that output.
        foreach (var (botao, saida) in new[] { ("Testar temperatura", 'a'), ("Testar umidade", 'u'), ("Testar motor de rolagem", 'm') })
        {
            phone.Send("menu Testar Funcionamento");
            phone.Send("tap " + Numero(phone.WaitFor(botao), botao));
            phone.WaitFor("[alerta] Confirmar teste");
            Ate(phone, "answer Sim", $"[{A}] recebeu *|{saida}|0|@");
            phone.WaitFor("== Início ==");
        }
    }

    [Fact]
    public void OQuadroDeLarguraFixaTrazADiferencaNegativaEOTipoDeControle()
    {
        // The file sets a difference of −1.5 and control type 2. The frame's temperature field
        // then holds 37.5 − 1.5 = 36.0 as 360, with sign character '1', size field 15 and last
        // character 2.
        using var phone = Celular("""
            [{ "name": "Privelor_A1B2C3D4E5F6", "temperatura": 37.5, "umidade": 60, "setpointTemperatura": 37.7,
               "setpointUmidade": 60, "motorParado": 8, "motorLigado": 2, "diferenca": -1.5, "tipoControle": 2 }]
            """, salvos: [Salvar(A)]);
        phone.WaitFor("\"36,0 °C\"");

        phone.Send("menu Calibrar Temperatura");
        phone.WaitFor("[botão Resetar => -1,5 °C]");
        phone.Send("menu Tipo de Funcionamento");
        var tela = phone.WaitFor("[botão Usando On_Off] [cor=#000000]");
        Assert.Contains("[botão Usando PID] [cor=#808080]", tela);
    }

    [Fact]
    public void OIdSalvoEOMacDoNomeOuSenaoOEnderecoNativo()
    {
        // Both entries carry a temperatura, which is what makes the device code treat them as
        // thermostats. Neither needs setpoints for this fact.
        using var phone = Celular("""
            [{ "name": "privelor_0a0b0c0d0e0f", "temperatura": 37 },
             { "name": "Privelor Sala", "address": "AA:BB:CC:00:11:22", "temperatura": 37 }]
            """);
        // The lowercase name has twelve hex digits after its underscore, so its saved id comes
        // from them, upper-cased and joined with colons. Privelor Sala has no underscore, so its
        // Address is used as given.
        foreach (var (nome, id) in new[] { ("privelor_0a0b0c0d0e0f", "0A:0B:0C:0D:0E:0F"), ("Privelor Sala", "AA:BB:CC:00:11:22") })
        {
            phone.Send("menu Procurar Termostato");
            phone.Send("tap " + Numero(phone.WaitFor(nome + "\""), nome + "\""));
            phone.WaitFor($"{nome} {id}\"");
        }
    }

    [Fact]
    public void NoModoDemonstracaoNenhumComandoChegaAoTermostato()
    {
        using var phone = Celular(salvos: [Salvar(A)]);
        phone.WaitFor("Conectado com Privelor_E5F6");
        phone.Send("menu Modo demonstração");
        phone.Send("tap " + Numero(phone.WaitFor("[botão Entrar"), "[botão Entrar"));
        phone.WaitFor("Google (Demo)");

        // From here on, no command may reach the thermostat. Each of these five actions gets a
        // Modo Demonstração alert instead.
        var desde = phone.Output.Length;
        foreach (var (menu, botao) in new[] { ("Configurar", "[botão Salvar]"), ("Tipo de Funcionamento", "[botão Usando On_Off]"),
            ("Habilitar o Wi-Fi", "[botão Salvar]"), ("Habilitar o Wi-Fi", "[botão Desabilitar]"), ("Testar Funcionamento", "[botão Testar motor") })
        {
            phone.Send("menu " + menu);
            phone.Send("tap " + Numero(phone.WaitFor(botao), botao));
            phone.WaitFor("[alerta] Modo Demonstração");
            phone.Send("answer OK");
        }
        phone.Send("menu Calibrar Temperatura");
        // Calibrar refuses as soon as it opens, so it needs no tap.
        phone.WaitFor("[alerta] Modo Demonstração: No modo demonstração não é possível calibrar.");
        // The pause gives any write still in flight time to reach the thermostat before the output
        // is searched for recebeu.
        phone.Send("wait 500");
        Assert.DoesNotContain("recebeu", phone.Output[desde..]);
    }

    [Fact]
    public async Task EnviaComandoEscreveEmPedacosDe20Bytes()
    {
        var gravador = new Gravador();
        var bluetooth = new BluetoothService();
        // BluetoothService meets Gravador only through this call, so the writes below reach it
        // through what registration found. Gravador hands itself back for any service or
        // characteristic Guid.
        Assert.True(await bluetooth.RegistrarNotificacaoAsync(gravador));

        // The command is 47 characters but 48 UTF-8 bytes, since ç takes two. Splitting by bytes
        // gives 20, 20 and 8, where splitting by characters would end with 7.
        var comando = "*|w|Minha Rede!senha-ç-123!A1:B2:C3:D4:E5:F6|@@";
        await bluetooth.EnviaComando(comando);

        Assert.Equal(new[] { 20, 20, 8 }, gravador.Escritas.Select(e => e.Length));
        Assert.Equal(Encoding.UTF8.GetBytes(comando), gravador.Escritas.SelectMany(e => e));
    }

    [Fact]
    public void ConfigurarPassosNaoSaemDosLimites()
    {
        // At the upper limits of 40 °C, 100 %, 12 and 60, a fine increase must leave each value
        // where it is.
        var maximos = Configurar("40", "100", "12", "60");
        foreach (var passo in new[] { maximos.IncreaseTempFineCommand, maximos.IncreaseHumFineCommand, maximos.IncreaseOffFineCommand, maximos.IncreaseOnFineCommand })
            passo.Execute(null);
        Assert.Equal((40.0, 100.0, 12, 60), (maximos.SetpointTemperaturaBlue, maximos.SetpointUmidadeBlue, maximos.TempoMotorParadoBlue, maximos.TempoMotorLigadoBlue));

        // 10.05 lies just above the lower limit of 10, so the fine step down must stop at 10.0
        // rather than pass below it.
        var minimos = Configurar("10.05", "10", "1", "1");
        foreach (var passo in new[] { minimos.DecreaseTempFineCommand, minimos.DecreaseHumFineCommand, minimos.DecreaseOffFineCommand, minimos.DecreaseOnFineCommand })
            passo.Execute(null);
        Assert.Equal((10.0, 10.0, 1, 1), (minimos.SetpointTemperaturaBlue, minimos.SetpointUmidadeBlue, minimos.TempoMotorParadoBlue, minimos.TempoMotorLigadoBlue));
    }

    [Fact]
    public void CalibracaoFicaEntre0E50ComUmaCasaDecimal()
    {
        // Three steps of 0.1 must land on exactly 37.3 with no floating drift, so the setter
        // rounds to one decimal. Likewise 36.96 becomes 37.0, and 60 and −2 are clamped to 50 and
        // 0.
        var vm = new CalibrarViewModel(new BluetoothService(), new AppState());
        for (var i = 0; i < 3; i++)
            vm.Calibracao += 0.1;
        Assert.Equal(37.3, vm.Calibracao);
        vm.Calibracao = 36.96;
        Assert.Equal(37.0, vm.Calibracao);
        Assert.False(vm.IsCalibrado);
        vm.Calibracao = 60;
        Assert.Equal(50, vm.Calibracao);
        vm.Calibracao = -2;
        Assert.Equal(0, vm.Calibracao);
    }

    /// <summary>
    /// Setpoints reach the view model as the strings AppState keeps, written with a dot.
    /// </summary>
    static ConfigurarViewModel Configurar(string temperatura, string umidade, string parado, string ligado) => new(new BluetoothService(), new AppState
    {
        SetpointTemperaturaBlueState = temperatura, SetpointUmidadeBlueState = umidade,
        TempoMotorParadoBlueState = parado, TempoMotorLigadoBlueState = ligado,
    });

    /// <summary>The phone with these devices around (BLE_DEVICES) and these thermostats saved, the first as the default.</summary>
    static PhoneSession Celular(string dispositivos = Dispositivos, string bluetooth = "on", Salvo[] salvos = null) =>
        new(new Dictionary<string, string> { ["BLE_DEVICES"] = "dispositivos.json", ["PHONE_BLUETOOTH"] = bluetooth }, pasta =>
        {
            // The devices file is written into the phone's data folder before the session starts,
            // and BLE_DEVICES names it by its bare file name.
            File.WriteAllText(Path.Combine(pasta, "dispositivos.json"), dispositivos);
            if (salvos != null)
                Salvos(pasta, salvos);
        });

    /// <summary>Sends the command, then lets the app run until the phone has printed the text.</summary>
    static void Ate(PhoneSession phone, string comando, string texto)
    {
        var desde = phone.Output.Length;
        phone.Send(comando);
        // Each round sends a 100 ms wait so the app keeps running. After 15 s, the timeout shows
        // everything printed since the command.
        for (var fim = DateTime.UtcNow.AddSeconds(15); phone.Output.IndexOf(texto, desde, StringComparison.Ordinal) < 0; phone.Send("wait 100"))
            if (DateTime.UtcNow > fim)
                throw new TimeoutException($"\"{texto}\" não apareceu; o celular imprimiu:\n{phone.Output[desde..]}");
    }

    /// <summary>A device whose one characteristic records each write.</summary>
    sealed class Gravador : IDevice, IService, ICharacteristic
    {
        /// <summary>
        /// Holds each write's data array, in the order WriteAsync received them.
        /// </summary>
        public List<byte[]> Escritas { get; } = [];
        /// <summary>
        /// The event drops every handler, so this device never notifies.
        /// </summary>
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated { add { } remove { } }
        public Guid Id => Guid.Empty;
        public string Name => "Gravador";
        public object NativeDevice => null;
        public byte[] Value => [];
        public bool CanRead => false;
        public bool CanWrite => true;
        public bool CanUpdate => true;
        public Task<IService> GetServiceAsync(Guid id, CancellationToken c = default) => Task.FromResult<IService>(this);
        public Task<int> RequestMtuAsync(int valor) => Task.FromResult(valor);
        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) => Task.FromResult<ICharacteristic>(this);
        public Task<(byte[] data, int resultCode)> ReadAsync(CancellationToken c = default) => Task.FromResult((Value, 0));
        public Task<int> WriteAsync(byte[] data, CancellationToken c = default) { Escritas.Add(data); return Task.FromResult(0); }
        public Task StartUpdatesAsync(CancellationToken c = default) => Task.CompletedTask;
        public Task StopUpdatesAsync(CancellationToken c = default) => Task.CompletedTask;
    }
}
