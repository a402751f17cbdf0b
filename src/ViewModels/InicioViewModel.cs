/*
 * Drives the home screen of a thermostat app. Initialize subscribes to messenger and Bluetooth
 * service events, then runs periodic checks through MonitorarBlueWifiAsync. Each check either
 * links over Bluetooth to the saved thermostat or fetches its latest log from FirebaseService.
 * Both routes end in ProcessarDadosRecebidos, which parses a pipe-separated log line or a
 * fixed-width notification, shows the values divided by ten and copies them into the shared
 * AppState. A scan path fills ListaDispositivos, and the user's pick is saved as the default under
 * the DeviceId preference and then connected; Cleanup undoes what Initialize set up.
 */
using CommunityToolkit.Mvvm.Messaging;
using Privelor.Helpers;
using Privelor.Messages;
using Privelor.Models;
using Privelor.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Timers;
using System.Windows.Input;
using Timer = System.Timers.Timer;

namespace Privelor.ViewModels
{
    public class InicioViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Last device returned by a successful connect. Each reconnect replaces it;
        /// ProcurarDispositivosBLEAsync and Cleanup disconnect it, and InicializarSemPadrao
        /// disconnects it without clearing the field.
        /// </summary>
        private readonly BluetoothService _bluetoothService;
        private readonly FirebaseService _firebaseService;
        private IDevice? _dispositivoConectado;
        // The notify characteristic and the one handler this view model keeps on it.
        private ICharacteristic? _notifyChar;
        /// <summary>
        /// Kept as a field so the same delegate instance can be removed with -=; a fresh lambda
        /// would not match the one attached.
        /// </summary>
        private EventHandler<CharacteristicUpdatedEventArgs>? _notifyHandler;
        /// <summary>
        /// One-shot check timer created in Initialize and set to null by Cleanup, after which the
        /// ?. calls in MonitorarBlueWifiAsync do nothing.
        /// </summary>
        private Timer? timerBlueWifi;
        /// <summary>
        /// Drives the "Procurando" dots while the device list is shown; _etapaPontinhos cycles 0 to
        /// 3.
        /// </summary>
        private Timer? _timerPontinhos;
        private int _etapaPontinhos = 0;
        /// <summary>
        /// Shared state: this view model writes parsed readings into it and reads ModoDemonstracao,
        /// DeviceIdEmUso and timeStampState from it.
        /// </summary>
        private readonly AppState _state;
        /// <summary>
        /// Scan results shown while IsListaVisible is true; filled by OnDeviceFound without
        /// duplicate Ids, and cleared before each scan and on cancel.
        /// </summary>
        public ObservableCollection<IDevice> ListaDispositivos { get; } = new();
        bool _isListaVisible = false;
        /// <summary>
        /// "--" is the empty placeholder that LimparDadosVisuais restores for all four readings.
        /// </summary>
        string _temperaturaTela = "--";
        string _umidadeTela = "--";
        string _setpointTemperaturaTela = "--";
        string _setpointUmidadeTela = "--";
        string _termostatoSalvo;
        string _textoProcurando = "Procurando";
        bool _deveProcurarTermostato;
        /// <summary>
        /// Holds "bluetooth", "wifi" or "desconectado". AtualizarIconesConexao, FundoApp,
        /// CorBordaImagem and the colour properties compare against these exact strings.
        /// </summary>
        string _tipoConexao = "desconectado";
        string _connectionStatus = "Desconectado";
        Color _connectionStatusColor = Colors.Red;
        string _iconeBluetooth = "blue_pb.png";
        string _iconeWifi = "wifi_pb.png";
        private DateTime _lastUpdateTime = DateTime.MinValue;
        /// <summary>
        /// GATT service and characteristic looked up in ConfigurarCaracteristicasBluetooth to
        /// subscribe to readings.
        /// </summary>
        private static readonly Guid SERVICE_UUID = Guid.Parse("1c468ed6-52a4-4927-88c0-66ebbfe57773");
        private static readonly Guid NOTIFY_UUID = Guid.Parse("6E400003-B5A3-F393-E0A9-E50E24DCCA9E");


        /// <summary>
        /// Both commands are created in Initialize and stay null until it runs; Initialize raises
        /// PropertyChanged for them because the private setters raise nothing.
        /// </summary>
        public ICommand SelecionarDispositivoCommand { get; private set; }
        public ICommand CancelarProcurarDispositivoCommand { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns false and raises nothing when the value is equal under the default comparer.
        /// Otherwise it stores the value, runs onChanged before notifying this property, and
        /// returns true; IsListaVisible and DeveProcurarTermostato act only on that true.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null, Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
            {
                return false;
            }
            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Only stores dependencies and relays every AppState change under the same property name
        /// to this view model's listeners; no events, timers or commands exist until Initialize
        /// runs.
        /// </summary>
        public InicioViewModel(BluetoothService bluetoothService, FirebaseService firebaseService, AppState state)
        {
            _bluetoothService = bluetoothService;
            _firebaseService = firebaseService;
            _state = state;
            _state.PropertyChanged += (_, e) => OnPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Pairs with Cleanup, which undoes each registration, event subscription and timer created
        /// here.
        /// </summary>
        public void Initialize()
        {
            // Only asks the UI to enable Bluetooth and does not wait for it; the first check below
            // still runs and takes the cloud path if the radio is off.
            if (!_bluetoothService.IsBluetoothOn())
            {
                WeakReferenceMessenger.Default.Send(new AtivarBluetoothMessage());
            }

            WeakReferenceMessenger.Default.Register<ApelidoAlteradoMessage>(this, (_, __) =>
            {
                // força re-render do binding para refletir novo apelido
                OnPropertyChanged(nameof(TermostatoCompleto));
            });

            // Gerenciar, Excluir e a troca de tipo pedem para recarregar o termostato salvo.
            WeakReferenceMessenger.Default.Register<CommunityToolkit.Mvvm.Messaging.Messages.ValueChangedMessage<bool>>(this, (_, __) =>
            {
                // Any ValueChangedMessage<bool> on the default messenger triggers this, whatever
                // its value; a new check starts at once, alongside any timer-driven one.
                OnPropertyChanged(nameof(TermostatoCompleto));
                MonitorarBlueWifiAsync();
            });

            // Scan hits go to ListaDispositivos; data raised by the service itself goes to the
            // same parser as notifications and cloud logs.
            _bluetoothService.DadosRecebidosDoScan += OnDeviceFound;
            _bluetoothService.DadosRecebidos += ProcessarDadosRecebidos;

            // Receives the device the view passes when an item of ListaDispositivos is picked.
            SelecionarDispositivoCommand = new Command<IDevice>(SelecionarDispositivo);
            OnPropertyChanged(nameof(SelecionarDispositivoCommand));


            // Stops a running scan, hides the list and runs a check at once instead of waiting for
            // the timer.
            CancelarProcurarDispositivoCommand = new Command(async () =>
            {
                if (_bluetoothService.Adapter.IsScanning)
                {
                    await _bluetoothService.StopScanAsync();
                }

                PararAnimacaoPontinhos();
                ListaDispositivos.Clear();
                // Must be false before the check below, because MonitorarBlueWifiAsync returns
                // straight away while the list is visible.
                IsListaVisible = false;
                await MonitorarBlueWifiAsync();
            });
            OnPropertyChanged(nameof(CancelarProcurarDispositivoCommand));

            // AutoReset is off and MonitorarBlueWifiAsync stops the timer when it starts and
            // restarts it in its finally, so checks never overlap. Each check runs 5 s after the
            // previous one ends, however long that one took.
            timerBlueWifi = new Timer(5000) { AutoReset = false }; // Executa apenas uma vez por vez

            // Elapsed runs on a thread-pool thread; MonitorarBlueWifiAsync catches exceptions from
            // its own checks.
            timerBlueWifi.Elapsed += async (_, _) =>
            {
                await MonitorarBlueWifiAsync();
            };


            timerBlueWifi.Start();

            // Runs the first check immediately instead of 5 s later.
            MonitorarBlueWifiAsync();
        }

        /// <summary>
        /// Stops both timers, removes messenger registrations, service events and the notify
        /// handler, then starts a disconnect without awaiting it.
        /// </summary>
        public void Cleanup()
        {
            // Para e descarta timers
            timerBlueWifi?.Stop();
            timerBlueWifi?.Dispose();
            timerBlueWifi = null;

            _timerPontinhos?.Stop();
            _timerPontinhos?.Dispose();
            _timerPontinhos = null;

            WeakReferenceMessenger.Default.Unregister<ApelidoAlteradoMessage>(this);
            WeakReferenceMessenger.Default.Unregister<CommunityToolkit.Mvvm.Messaging.Messages.ValueChangedMessage<bool>>(this);
            _bluetoothService.DadosRecebidosDoScan -= OnDeviceFound;
            _bluetoothService.DadosRecebidos -= ProcessarDadosRecebidos;
            if (_notifyChar != null)
                _notifyChar.ValueUpdated -= _notifyHandler;

            // Solta o termostato: conectado, ele seguiria notificando este VM fora da tela, que
            // gravaria no AppState os quadros de um termostato que talvez já não seja o padrão.
            if (_dispositivoConectado != null)
                _ = _bluetoothService.Adapter.DisconnectDeviceAsync(_dispositivoConectado);
        }

        /// <summary>
        /// Picks one route per check. With the list visible it does nothing; in demo mode it
        /// fetches from the cloud; with no DeviceId it resets the screen; with a DeviceId and
        /// Bluetooth on it connects; otherwise it fetches from the cloud. For example, with a saved
        /// DeviceId and the radio off, BuscarDadosViaWifiAsync runs. Exceptions are swallowed, and
        /// the finally always refreshes colours and re-arms the timer.
        /// </summary>
        private async Task MonitorarBlueWifiAsync()
        {
            try
            {
                // A check started directly, like the first one, keeps the timer from starting
                // another until this one ends.
                timerBlueWifi?.Stop();

                // No connect or fetch happens while the picker is showing; the finally still
                // restarts the timer, so checks resume once the list closes.
                if (IsListaVisible) return;

                // Demonstração: ignora DeviceId e sempre usa Wi-Fi (Firebase)
                if (_state.ModoDemonstracao)
                {
                    TipoConexao = "wifi";
                    await BuscarDadosViaWifiAsync(); // internamente só chama o Firebase
                    return;
                }

                // --- Caminho normal ---
                var deviceId = Preferences.Default.Get("DeviceId", string.Empty);
                if (string.IsNullOrWhiteSpace(deviceId) && !_state.ModoDemonstracao)
                {
                    await InicializarSemPadrao();
                    return;
                }

                if (!string.IsNullOrWhiteSpace(deviceId) && _bluetoothService.IsBluetoothOn())
                {
                    await ConectarDispositivoSalvoAsync();
                }
                else
                {
                    await BuscarDadosViaWifiAsync();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Refreshed on every check because the Wi-Fi colours depend on how old
                // timeStampState is, which changes with time alone.
                OnPropertyChanged(nameof(TemperatureColor));
                OnPropertyChanged(nameof(HumidityColor));
                timerBlueWifi?.Start(); // reinicia o timer após finalizar
            }
        }


        /// <summary>
        /// Ignores Ids already listed; the add is posted to the main thread because the collection
        /// is bound to the view.
        /// </summary>
        private void OnDeviceFound(IDevice device)
        {
            if (!ListaDispositivos.Any(d => d.Id == device.Id))
            {
                MainThread.BeginInvokeOnMainThread(() => ListaDispositivos.Add(device));
            }
        }

        /// <summary>
        /// Needs a DeviceId, a stored thermostat with that Id and a parseable BleGuid. Any missing
        /// piece, the radio being off, a timeout or an exception sends the check to
        /// BuscarDadosViaWifiAsync. Only a completed connect and subscription leave TipoConexao as
        /// "bluetooth".
        /// </summary>
        private async Task ConectarDispositivoSalvoAsync()
        {
            
            string? deviceId = Preferences.Default.Get("DeviceId", string.Empty);

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                LimparDadosVisuais();
                ConnectionStatus = "Procure um Termostato no Menu";
                ConnectionStatusColor = Colors.Red;
                return;
            }

            // DeviceId is the MAC-style id saved by SelecionarDispositivo, while BleGuid is the
            // Plugin.BLE device id stored beside it.
            var termostatos = StorageService.GetThermostats();
            var term = termostatos.FirstOrDefault(t => t.Id == deviceId);

            if (term == null)
            {
                await BuscarDadosViaWifiAsync();
                return;
            }

            if (string.IsNullOrWhiteSpace(term.BleGuid) || !Guid.TryParse(term.BleGuid, out Guid guid))
            {
                await BuscarDadosViaWifiAsync();
                return;
            }

            if (!_bluetoothService.IsBluetoothOn())
            {
                await BuscarDadosViaWifiAsync();
                return;
            }

            try
            {
                // Connects by the Plugin.BLE GUID stored in BleGuid, not by DeviceId. If this
                // hasn't completed within 5000 ms, the attempt is cancelled and the cloud path is
                // used instead.
                using var cancelarConexao = new CancellationTokenSource();
                var connectTask = _bluetoothService.Adapter.ConnectToKnownDeviceAsync(guid, new ConnectParameters(), cancelarConexao.Token);

                var timeoutTask = Task.Delay(5000);
                if (await Task.WhenAny(connectTask, timeoutTask) != connectTask)
                {
                    cancelarConexao.Cancel();
                    await BuscarDadosViaWifiAsync();
                    return;
                }

                var device = await connectTask;

                _dispositivoConectado = device;
                // A failure here reaches the catch and the cloud path, though
                // _dispositivoConectado already holds the device.
                await device.RequestMtuAsync(185);

                // Set before the characteristic setup; if that setup fails, its cloud fallback
                // switches TipoConexao back to "wifi".
                TipoConexao = "bluetooth"; // agora sim, bluetooth
                string nomeFormatado = FormatarNomeParaExibicao(term.Name);
                ConnectionStatus = $"Conectado com {nomeFormatado}";
                ConnectionStatusColor = Colors.RoyalBlue;

                await ConfigurarCaracteristicasBluetooth(device);

            }
            catch
            {
                await BuscarDadosViaWifiAsync();
            }
        }

        /// <summary>
        /// Subscribes to notifications, then reads the current value once so the screen fills
        /// without waiting for the first notification. Every payload is decoded as UTF-8 and parsed
        /// on the main thread; any failure falls back to the cloud.
        /// </summary>
        private async Task ConfigurarCaracteristicasBluetooth(IDevice device)
        {
            try
            {
                // If the service isn't found, the chained call throws, and the catch turns that
                // into a cloud fetch.
                var notifyChar = await (await device.GetServiceAsync(SERVICE_UUID)).GetCharacteristicAsync(NOTIFY_UUID);

                // Each check reconnects and subscribes again, so the previous handler is removed
                // first and only one stays attached.
                if (_notifyChar != null)
                    _notifyChar.ValueUpdated -= _notifyHandler;
                _notifyChar = notifyChar;

                // ValueUpdated can fire off the main thread, so parsing, which sets bound
                // properties, is posted to it.
                _notifyHandler = (_, args) =>
                {
                    string txt = Encoding.UTF8.GetString(args.Characteristic.Value);
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        ProcessarDadosRecebidos(txt);
                    });
                };
                notifyChar.ValueUpdated += _notifyHandler;
                await notifyChar.StartUpdatesAsync();

                if (notifyChar.CanRead)
                {
                    var notifyValue = await notifyChar.ReadAsync();

                    // Item1 holds the bytes from ReadAsync's result; a null or empty read is
                    // skipped.
                    var valorInicial = notifyValue.Item1;
                    if (valorInicial != null && valorInicial.Any())
                    {
                        string txtInicial = Encoding.UTF8.GetString(valorInicial);
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            ProcessarDadosRecebidos(txtInicial);
                        });
                    }
                }
            }
            catch
            {
                await BuscarDadosViaWifiAsync();
            }
        }

        /// <summary>
        /// Marks the link as "wifi" first. The target id is DeviceIdEmUso in demo mode and the
        /// DeviceId preference otherwise; an empty id goes to InicializarSemPadrao, which sets
        /// "desconectado". The last '|' field of the fetched log is read as Unix seconds and turned
        /// into age text by TimeAgoHelper. An empty result or an exception only changes the status
        /// text.
        /// </summary>
        private async Task BuscarDadosViaWifiAsync()
        {
            try
            {
                TipoConexao = "wifi";

                if (string.IsNullOrWhiteSpace(_state.ModoDemonstracao
                    ? _state.DeviceIdEmUso
                    : Preferences.Default.Get("DeviceId", string.Empty)))
                {
                    await InicializarSemPadrao();
                    return;
                }

                var deviceId = _state.ModoDemonstracao
                    ? _state.DeviceIdEmUso
                    : Preferences.Default.Get("DeviceId", string.Empty);

                var dados = await _firebaseService.BuscarUltimoLogAsync(deviceId);

                if (!string.IsNullOrWhiteSpace(dados))
                {
                    var parts = dados.Split('|');
                    string timestampStr = parts.LastOrDefault() ?? "";

                    if (_state.ModoDemonstracao)
                    {
                        ConnectionStatus = "Modo Demonstração";
                        ConnectionStatusColor = Colors.DarkOrange;
                    }
                    else
                    {
                        // A non-numeric last field keeps the readings but shows a red "Conectado
                        // via Wi-Fi".
                        if (long.TryParse(timestampStr, out long unixTimestamp))
                        {
                            var (text, color) = TimeAgoHelper.FormatTimeAgo(unixTimestamp);
                            ConnectionStatus = text;
                            ConnectionStatusColor = color;
                        }
                        else
                        {
                            ConnectionStatus = "Conectado via Wi-Fi";
                            ConnectionStatusColor = Colors.Red;
                        }
                    }

                    ProcessarDadosRecebidos(dados);
                }
                else
                {
                    ConnectionStatus = "Não foi possível recuperar dados.";
                    ConnectionStatusColor = Colors.Red;
                }
            }
            catch (Exception ex)
            {
                ConnectionStatus = $"Erro no Wi-Fi: {ex.Message}";
                ConnectionStatusColor = Colors.Red;
            }
        }

        /// <summary>
        /// Clears the readings, marks the link "desconectado" and shows a status for the current
        /// mode. It also unsubscribes from DadosRecebidos, which only Initialize subscribes to
        /// again, and disconnects any held device without clearing _dispositivoConectado.
        /// </summary>
        private Task InicializarSemPadrao()
        {
            LimparDadosVisuais();
            TipoConexao = "desconectado";

            // Exibe status apropriado conforme modo
            if (_state.ModoDemonstracao)
            {
                ConnectionStatus = "Modo Demonstração";
                ConnectionStatusColor = Colors.DarkOrange;
            }
            else
            {
                ConnectionStatus = "Procure um Termostato no Menu";
                ConnectionStatusColor = Colors.Red;
            }

            _bluetoothService.DadosRecebidos -= ProcessarDadosRecebidos;

            return _dispositivoConectado is null
                ? Task.CompletedTask
                : _bluetoothService.Adapter.DisconnectDeviceAsync(_dispositivoConectado);
        }

        /// <summary>
        /// Drops frames when there is no target id or no data. Any string with '|' uses the log
        /// format; otherwise at least 20 characters are needed. Screen text uses the current
        /// culture (a comma in pt-BR), while AppState gets invariant strings such as "25.3". A
        /// malformed field throws, and the catch drops the rest of the frame, leaving values
        /// already assigned in place.
        /// </summary>
        private void ProcessarDadosRecebidos(string dados)
        {
            try
            {
                // Checa DeviceId efetivo: modo demo usa AppState
                var deviceIdAlvo = _state.ModoDemonstracao
                    ? _state.DeviceIdEmUso
                    : Preferences.Default.Get("DeviceId", "");

                if (string.IsNullOrWhiteSpace(deviceIdAlvo))
                    return;

                if (string.IsNullOrWhiteSpace(dados))
                    return;

                _lastUpdateTime = DateTime.Now;
                OnPropertyChanged(nameof(TemperatureColor));
                OnPropertyChanged(nameof(HumidityColor));

                if (dados.Contains("|"))
                {
                    // Log format: fields 0 to 3 are tenths, fields 4 and 5 are copied raw, field 7
                    // is Unix seconds and field 6 isn't read. For "253|601|240|650|…" the screen
                    // shows 25.3 °C, 60.1 %, 24.0 °C and 65.0 %. Fewer than eight fields throws.
                    string[] valores = dados.Split('|');

                    TemperaturaTela = $"{int.Parse(valores[0]) / 10.0:0.0} °C";
                    UmidadeTela = $"{int.Parse(valores[1]) / 10.0:0.0} %";
                    SetpointTemperaturaTela = $"{int.Parse(valores[2]) / 10.0:0.0} °C";
                    SetpointUmidadeTela = $"{int.Parse(valores[3]) / 10.0:0.0} %";

                    _state.TemperaturaState = (int.Parse(valores[0]) / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
                    _state.UmidadeState = (int.Parse(valores[1]) / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
                    _state.SetpointTemperaturaState = (int.Parse(valores[2]) / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
                    _state.SetpointUmidadeState = (int.Parse(valores[3]) / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
                    _state.TempoMotorParadoState = valores[4];
                    _state.TempoMotorLigadoState = valores[5];
                    // The log format fills these two with fixed values.
                    _state.DiferencaBlueState = "0";
                    _state.TipoControleBlueState = 1;
                    _state.timeStampState = DateTimeOffset.FromUnixTimeSeconds(long.Parse(valores[7])).LocalDateTime;
                }
                else if (dados.Length >= 20)
                {
                    int temp = int.Parse(dados.Substring(0, 3));
                    int umid = int.Parse(dados.Substring(3, 3));
                    int setTemp = int.Parse(dados.Substring(6, 3));
                    int setUmid = int.Parse(dados.Substring(9, 3));

                    TemperaturaTela = $"{temp / 10.0:0.0} °C";
                    UmidadeTela = $"{umid / 10.0:0.0} %";
                    SetpointTemperaturaTela = $"{setTemp / 10.0:0.0} °C";
                    SetpointUmidadeTela = $"{setUmid / 10.0:0.0} %";

                    _state.TemperaturaState = (temp / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
                    _state.UmidadeState = (umid / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
                    _state.SetpointTemperaturaState = (setTemp / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
                    _state.SetpointUmidadeState = (setUmid / 10.0).ToString("0.0", CultureInfo.InvariantCulture);

                    _state.SetpointTemperaturaBlueState = (setTemp / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
                    _state.SetpointUmidadeBlueState = (setUmid / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
                    _state.TempoMotorParadoBlueState = dados.Substring(12, 2);
                    _state.TempoMotorLigadoBlueState = dados.Substring(14, 2);
                    string sinal = dados[16] == '1' ? "-" : "";
                    int dif = int.Parse(dados.Substring(17, 2));
                    _state.DiferencaBlueState = $"{sinal}{dif / 10.0:0.0}";
                    _state.TipoControleBlueState = dados[19] == '1' ? 1 : 2;
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Turns "a1b2c3d4e5f6" into "A1:B2:C3:D4:E5:F6"; anything other than exactly 12 characters
        /// gives null. Hex digits are checked by the caller.
        /// </summary>
        private string? FormatarMacSemSeparador(string macBruto)
        {
            if (string.IsNullOrWhiteSpace(macBruto) || macBruto.Length != 12)
                return null;

            macBruto = macBruto.ToUpper();

            // Retorna MAC no formato AA:BB:CC:DD:EE:FF
            return string.Join(":",
                Enumerable.Range(0, 6).Select(i => macBruto.Substring(i * 2, 2)));
        }

        /// <summary>
        /// Derives the thermostat id from a name of the form prefix_12hex, falling back to the
        /// Android native address, then upper-cases it. For "Termo_a1b2c3d4e5f6" the id is
        /// "A1:B2:C3:D4:E5:F6". It stores the id and name in preferences, saves the thermostat with
        /// device.Id as its Bluetooth GUID, closes the list and connects.
        /// </summary>
        private void SelecionarDispositivo(IDevice device)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Name))
            {
                ConnectionStatus = "Dispositivo inválido.";
                ConnectionStatusColor = Colors.Red;
                return;
            }

            string? idFinal = null;

            // Verifica se o nome segue o padrão antigo (com MAC no nome)
            var partes = device.Name.Split('_');
            if (partes.Length == 2 && !string.IsNullOrWhiteSpace(partes[1]) && partes[1].Length == 12)
            {
                if (partes[1].All(c => Uri.IsHexDigit(c)))
                {
                    idFinal = FormatarMacSemSeparador(partes[1]);
                }
            }

            // Fallback: usa o Address nativo
            if (string.IsNullOrWhiteSpace(idFinal))
            {
                // Only an Android BluetoothDevice supplies an address here; any other native
                // object gives null, and the selection ends with the error below.
                idFinal = (device.NativeDevice as Android.Bluetooth.BluetoothDevice)?.Address;
            }

            if (string.IsNullOrWhiteSpace(idFinal))
            {
                ConnectionStatus = "Não foi possível obter identificação.";
                ConnectionStatusColor = Colors.Red;
                return;
            }

            idFinal = idFinal.ToUpper(); // Padroniza como o Android

            Preferences.Default.Set("DeviceId", idFinal);
            Preferences.Default.Set("DeviceName", device.Name);

            StorageService.SaveOrUpdateThermostat(
                idFinal,
                device.Name,
                "",
                device.Id.ToString() // <-- GUID salvo separadamente
            );

            TermostatoSalvo = device.Name;
            ConnectionStatus = $"Termostato '{device.Name}' salvo";
            ConnectionStatusColor = Colors.RoyalBlue;
            IsListaVisible = false;

            OnPropertyChanged(nameof(TermostatoCompleto));
            // Runs without being awaited while the periodic check timer keeps running.
            ConectarDispositivoSalvoAsync();
        }


        /// <summary>
        /// Drops the held device, waits, shows the list (which starts the dots), asks for
        /// Bluetooth, waits again and scans with the "privelor" filter if the radio is on. The
        /// visible list also pauses the periodic checks.
        /// </summary>
        private async Task ProcurarDispositivosBLEAsync()
        {
            if (_dispositivoConectado != null)
            {
                try
                {
                    await _bluetoothService.Adapter.DisconnectDeviceAsync(_dispositivoConectado);
                }
                catch { }
                _dispositivoConectado = null;
            }

            await Task.Delay(1000);
            ListaDispositivos.Clear();
            IsListaVisible = true;

            WeakReferenceMessenger.Default.Send(new AtivarBluetoothMessage());
            await Task.Delay(1000);

            if (!_bluetoothService.IsBluetoothOn())
            {
                ConnectionStatus = "Ative o Bluetooth.";
                ConnectionStatusColor = Colors.Red;
                return;
            }

            await _bluetoothService.StartScanAsync("privelor");
        }


        /// <summary>
        /// Every 500 ms the text cycles "Procurando", "Procurando.", "Procurando.." and
        /// "Procurando...". IsListaVisible calls this only when it changes to true, after a change
        /// to false has already stopped the previous timer.
        /// </summary>
        private void IniciarAnimacaoPontinhos()
        {
            _etapaPontinhos = 0;

            _timerPontinhos = new Timer(500);
            _timerPontinhos.Elapsed += (s, e) =>
            {
                _etapaPontinhos = (_etapaPontinhos + 1) % 4; // Isso alterna entre 0, 1, 2 e 3
                TextoProcurando = "Procurando" + new string('.', _etapaPontinhos);
            };
            _timerPontinhos.AutoReset = true;
            _timerPontinhos.Start();
        }

        private void PararAnimacaoPontinhos()
        {
            _timerPontinhos?.Stop();
            _timerPontinhos?.Dispose();
            _timerPontinhos = null;
            TextoProcurando = "Procurando";
        }

        /// <summary>
        /// Resets only the screen strings; values already written to AppState stay.
        /// </summary>
        private void LimparDadosVisuais()
        {

            TemperaturaTela = "--";
            UmidadeTela = "--";
            SetpointTemperaturaTela = "--";
            SetpointUmidadeTela = "--";
        }

        /// <summary>
        /// Shows the coloured icon for the active link and the "_pb" variants for the others.
        /// </summary>
        private void AtualizarIconesConexao()
        {
            if (TipoConexao == "bluetooth")
            {
                IconeBluetooth = "blue.png";
                IconeWifi = "wifi_pb.png";
            }
            else if (TipoConexao == "wifi")
            {
                IconeBluetooth = "blue_pb.png";
                IconeWifi = "wifi.png";
            }
            else // desconectado
            {
                IconeBluetooth = "blue_pb.png";
                IconeWifi = "wifi_pb.png";
            }
        }



        public string TemperaturaTela { get => _temperaturaTela; set => SetProperty(ref _temperaturaTela, value); }
        public string UmidadeTela { get => _umidadeTela; set => SetProperty(ref _umidadeTela, value); }
        public string SetpointTemperaturaTela { get => _setpointTemperaturaTela; set => SetProperty(ref _setpointTemperaturaTela, value); }
        public string SetpointUmidadeTela { get => _setpointUmidadeTela; set => SetProperty(ref _setpointUmidadeTela, value); }
        public string TextoProcurando
        {
            get => _textoProcurando;
            set => SetProperty(ref _textoProcurando, value);
        }
        /// <summary>
        /// The dots start or stop only when the value actually changes.
        /// </summary>
        public bool IsListaVisible
        {
            get => _isListaVisible;
            set
            {
                if (SetProperty(ref _isListaVisible, value))
                {
                    if (value)
                    {
                        // Inicia a animação dos pontinhos
                        IniciarAnimacaoPontinhos();
                    }
                    else
                    {
                        // Para a animação e volta para "Procurando"
                        PararAnimacaoPontinhos();
                    }
                }
            }
        }
        public string TipoConexao
        {
            get => _tipoConexao;
            // On a change, it refreshes the derived colours and icons and broadcasts the new
            // value; setting the same value again sends nothing.
            set => SetProperty(ref _tipoConexao, value, onChanged: () =>
            {
                OnPropertyChanged(nameof(FundoApp));
                OnPropertyChanged(nameof(CorBordaImagem));
                AtualizarIconesConexao(); // <-- ATUALIZA ICONES CONFORME STATUS

                OnPropertyChanged(nameof(TemperatureColor));
                OnPropertyChanged(nameof(HumidityColor));

                WeakReferenceMessenger.Default.Send(new ConnectionStatusChangedMessage(_tipoConexao));
            });
        }


        public string ConnectionStatus { get => _connectionStatus; set => SetProperty(ref _connectionStatus, value); }
        public Color ConnectionStatusColor { get => _connectionStatusColor; set => SetProperty(ref _connectionStatusColor, value); }
        public string IconeBluetooth { get => _iconeBluetooth; set => SetProperty(ref _iconeBluetooth, value); }
        public string IconeWifi { get => _iconeWifi; set => SetProperty(ref _iconeWifi, value); }
        public Color FundoApp => TipoConexao == "wifi" ? Colors.Black : Colors.White;
        public Color CorBordaImagem => TipoConexao == "wifi" ? Colors.LightGray : Colors.White;
        public string TermostatoSalvo
        {
            get => _termostatoSalvo;
            set => SetProperty(ref _termostatoSalvo, value, onChanged: () => OnPropertyChanged(nameof(TermostatoCompleto)));
        }
        /// <summary>
        /// Recomputed on every read from preferences and storage. A missing DeviceId shows "--" for
        /// both the nickname and the id; the lookup uses the stored id as is, while the displayed
        /// id is upper-cased.
        /// </summary>
        public string TermostatoCompleto
        {
            get
            {
                if (_state.ModoDemonstracao)
                {
                    return $"🔥  Google (Demo)";
                }

                var id = Preferences.Default.Get("DeviceId", "--");
                var idLimpo = id.ToUpper();
                var apelido = StorageService.GetThermostats().FirstOrDefault(t => t.Id == id)?.Apelido ?? "--";
                return $"🔥  {apelido} {idLimpo}";
            }
        }

        /// <summary>
        /// A one-shot trigger: setting it to true starts a scan, then the field is reset without
        /// raising PropertyChanged, so a later true counts as a change again.
        /// </summary>
        public bool DeveProcurarTermostato
        {
            get => _deveProcurarTermostato;
            set
            {
                if (SetProperty(ref _deveProcurarTermostato, value) && value)
                {
                    ProcurarDispositivosBLEAsync();
                    _deveProcurarTermostato = false; // evita repetições automáticas
                }
            }
        }
        /// <summary>
        /// Red means live data: demo mode, Bluetooth, or a Wi-Fi log whose timestamp is at most one
        /// minute old. A log 90 s old gives 1.5 minutes and shows gray, as does a timestamp never
        /// set. Only the log format sets timeStampState.
        /// </summary>
        public Color TemperatureColor
        {
            get
            {
                // Em Demonstração: SEMPRE vermelho
                if (_state.ModoDemonstracao)
                    return Colors.Red;

                if (TipoConexao == "bluetooth")
                    return Colors.Red;

                if (TipoConexao == "wifi")
                {
                    if (_state.timeStampState == default)
                        return Colors.Gray;

                    TimeSpan diferenca = DateTime.Now - _state.timeStampState;
                    return diferenca.TotalMinutes <= 1 ? Colors.Red : Colors.Gray;
                }

                return Colors.Gray;
            }
        }



        /// <summary>
        /// "Termo_a1b2c3d4e5f6" becomes "Termo_e5f6", and "Termo_A1:B2:C3" becomes "Termo_B2C3"
        /// once the colons are removed. A name without '_' is returned whole, parts after the
        /// second are ignored, and a short or non-hex suffix leaves only the prefix.
        /// </summary>
        private string FormatarNomeParaExibicao(string deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceName))
                return "--";

            var partes = deviceName.Split('_');

            if (partes.Length == 1)
                return partes[0]; // ex: "GTMax"

            string prefixo = partes[0];
            string macBruto = partes[1];

            if (string.IsNullOrWhiteSpace(macBruto))
                return prefixo;

            // Retorna apenas os 4 últimos dígitos do MAC, sem interpretar
            string macLimpo = macBruto.Replace(":", "").Trim();
            if (macLimpo.Length < 4 || !macLimpo.All(c => Uri.IsHexDigit(c)))
                return prefixo;

            string ultimos4 = macLimpo[^4..];
            return $"{prefixo}_{ultimos4}";
        }


        /// <summary>
        /// Follows the same rules as TemperatureColor, with RoyalBlue as the live colour.
        /// </summary>
        public Color HumidityColor
        {
            get
            {
                // Em Demonstração: SEMPRE azul
                if (_state.ModoDemonstracao)
                    return Colors.RoyalBlue;

                if (TipoConexao == "bluetooth")
                    return Colors.RoyalBlue;

                if (TipoConexao == "wifi")
                {
                    if (_state.timeStampState == default)
                        return Colors.Gray;

                    TimeSpan diferenca = DateTime.Now - _state.timeStampState;
                    return diferenca.TotalMinutes <= 1 ? Colors.RoyalBlue : Colors.Gray;
                }

                return Colors.Gray;
            }
        }

    }
}
