// Stand-in for the Bluetooth LE devices around the phone, Privelor thermostats among them. The
// devices, whether they are in range and their readings come from a JSON file named by the
// BLE_DEVICES setting (default: dispositivos.json beside this stand-in).
using System.Text;
using System.Text.Json;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE
{
    public static class Dispositivos
    {
        static List<Dispositivo> _todos;

        /// <summary>What the devices print (commands received); the phone shows it.</summary>
        public static Action<string> Saida { get; set; } = Android.Phone.PhoneLog.Write;

        public static IReadOnlyList<Dispositivo> Todos => _todos ??= Carregar(
            Environment.GetEnvironmentVariable("BLE_DEVICES") is { Length: > 0 } arquivo
                ? arquivo
                : Path.Combine(AppContext.BaseDirectory, "dispositivos.json"));

        public static Dispositivo Procurar(string nome) =>
            Todos.FirstOrDefault(d => string.Equals(d.Name, nome, StringComparison.OrdinalIgnoreCase));

        static List<Dispositivo> Carregar(string arquivo)
        {
            var opcoes = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var dados = JsonSerializer.Deserialize<List<DadosDispositivo>>(File.ReadAllText(arquivo), opcoes);
            return dados.Select(d => new Dispositivo(d)).ToList();
        }
    }

    /// <summary>One device's entry in the devices file; a thermostat keeps its state in it.</summary>
    public class DadosDispositivo
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public bool InRange { get; set; } = true;
        public double? Temperatura { get; set; }
        public double Umidade { get; set; }
        public double SetpointTemperatura { get; set; }
        public double SetpointUmidade { get; set; }
        public int MotorParado { get; set; }
        public int MotorLigado { get; set; }
        public double Diferenca { get; set; }
        /// <summary>1 PID, 2 on/off.</summary>
        public int TipoControle { get; set; } = 1;
        public string NomeRede { get; set; } = "";
        public string SenhaRede { get; set; } = "";
    }

    public class Dispositivo : IDevice
    {
        static readonly Guid ServiceId = Guid.Parse("1c468ed6-52a4-4927-88c0-66ebbfe57773");
        readonly Servico _servico;

        public Dispositivo(DadosDispositivo dados)
        {
            Name = dados.Name;
            NoAlcance = dados.InRange;
            // A name like Privelor_A1B2C3D4E5F6 carries the MAC, and the Id ends with it.
            var partes = dados.Name.Split('_');
            // Plugin.BLE on Android derives a device's Id from its native address, but this stub
            // takes the twelve hex digits in the name first. A device whose Address disagrees with
            // its name therefore still gets the name's Id.
            var mac = partes.Length == 2 && partes[1].Length == 12 && partes[1].All(Uri.IsHexDigit)
                ? partes[1].ToLowerInvariant()
                : (dados.Address ?? "").Replace(":", "").ToLowerInvariant().PadLeft(12, '0');
            Id = Guid.Parse("00000000-0000-0000-0000-" + mac);
            NativeDevice = new Android.Bluetooth.BluetoothDevice(dados.Address ??
                string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2).ToUpperInvariant())));
            if (dados.Temperatura is not null)
            {
                TermostatoPrivelor = new TermostatoPrivelor(dados, this);
                _servico = new Servico(ServiceId, TermostatoPrivelor);
            }
        }

        public Guid Id { get; }
        public string Name { get; }
        public object NativeDevice { get; }
        public bool NoAlcance { get; set; }
        bool _conectado;

        /// <summary>The phone shows each change of the link, as its Bluetooth settings do.</summary>
        public bool Conectado
        {
            get => _conectado;
            set
            {
                if (_conectado != value)
                    Dispositivos.Saida($"[{Name}] {(value ? "conectado" : "desconectado")}");
                _conectado = value;
            }
        }

        /// <summary>The thermostat inside, or null for any other device.</summary>
        public TermostatoPrivelor TermostatoPrivelor { get; }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            if (!Conectado) throw new InvalidOperationException("Dispositivo desconectado.");
            return Task.FromResult<IService>(_servico?.Id == id ? _servico : null);
        }

        /// <summary>
        /// This echoes the requested size. On a real Android link, the result is the MTU the
        /// peripheral negotiates, which can be smaller.
        /// </summary>
        public Task<int> RequestMtuAsync(int requestValue) => Task.FromResult(requestValue);

        public void Desconectar()
        {
            Conectado = false;
            TermostatoPrivelor?.PararNotificacoes();
        }

        /// <summary>Out of range or radio off drops the link.</summary>
        public void SairDoAlcance()
        {
            NoAlcance = false;
            Desconectar();
        }
    }

    class Servico : IService
    {
        readonly ICharacteristic[] _caracteristicas;

        public Servico(Guid id, TermostatoPrivelor termostato)
        {
            Id = id;
            _caracteristicas = new ICharacteristic[] { termostato.Escrita, termostato.Notificacao };
        }

        public Guid Id { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) =>
            Task.FromResult(_caracteristicas.FirstOrDefault(c => c.Id == id));
    }

    class Caracteristica : ICharacteristic
    {
        readonly TermostatoPrivelor _termostato;

        public Caracteristica(Guid id, TermostatoPrivelor termostato, bool escrita)
        {
            Id = id;
            _termostato = termostato;
            CanWrite = escrita;
            CanRead = CanUpdate = !escrita;
        }

        public event EventHandler<Abstractions.EventArgs.CharacteristicUpdatedEventArgs> ValueUpdated;
        public Guid Id { get; }
        public byte[] Value { get; private set; } = Array.Empty<byte>();
        public bool CanRead { get; }
        public bool CanWrite { get; }
        public bool CanUpdate { get; }

        public Task<(byte[] data, int resultCode)> ReadAsync(CancellationToken cancellationToken = default)
        {
            Value = Encoding.UTF8.GetBytes(_termostato.Quadro());
            return Task.FromResult((Value, 0));
        }

        /// <summary>
        /// Plugin.BLE throws InvalidOperationException when CanWrite is false, but this stub never
        /// reads CanWrite. A write to the notification characteristic therefore still reaches the
        /// thermostat.
        /// </summary>
        public Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            if (!_termostato.Dispositivo.Conectado) throw new InvalidOperationException("Dispositivo desconectado.");
            _termostato.Receber(data);
            return Task.FromResult(0);
        }

        /// <summary>
        /// CanUpdate is not checked here either, where Plugin.BLE throws when it is false.
        /// </summary>
        public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
        {
            _termostato.IniciarNotificacoes();
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync(CancellationToken cancellationToken = default)
        {
            _termostato.PararNotificacoes();
            return Task.CompletedTask;
        }

        internal void Notificar(string quadro)
        {
            Value = Encoding.UTF8.GetBytes(quadro);
            ValueUpdated?.Invoke(this, new Abstractions.EventArgs.CharacteristicUpdatedEventArgs(this));
        }
    }
}
