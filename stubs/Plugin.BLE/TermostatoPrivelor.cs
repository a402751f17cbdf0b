// Stand-in for the Privelor thermostat itself, as its Bluetooth LE side speaks: it joins the
// 20-byte chunks the app writes into commands ending in |@ or |@@, applies each one, and notifies
// its fixed-width 20-character frame after each command and every few seconds while subscribed.
using System.Globalization;

namespace Plugin.BLE
{
    public class TermostatoPrivelor
    {
        static readonly Guid EscritaId = Guid.Parse("6E400002-B5A3-F393-E0A9-E50E24DCCA9E");
        static readonly Guid NotificacaoId = Guid.Parse("6E400003-B5A3-F393-E0A9-E50E24DCCA9E");
        readonly List<byte> _recebido = new();
        readonly object _trava = new();
        Timer _timer;

        internal TermostatoPrivelor(DadosDispositivo dados, Dispositivo dispositivo)
        {
            Estado = dados;
            Dispositivo = dispositivo;
            Escrita = new Caracteristica(EscritaId, this, escrita: true);
            Notificacao = new Caracteristica(NotificacaoId, this, escrita: false);
        }

        internal Dispositivo Dispositivo { get; }
        internal Caracteristica Escrita { get; }
        internal Caracteristica Notificacao { get; }

        /// <summary>
        /// What the devices file gave, then what the commands changed. Temperatura is what the
        /// sensor reads; the shown temperature adds the calibration difference.
        /// </summary>
        public DadosDispositivo Estado { get; }

        /// <summary>
        /// [0,3) temperature x10, [3,6) humidity x10, [6,9) and [9,12) their setpoints x10,
        /// [12,14) motor off, [14,16) motor on, [16] '1' when the difference is negative,
        /// [17,19) its size x10, [19] control type.
        /// </summary>
        public string Quadro()
        {
            static string Dec(double valor, int largura) =>
                ((int)Math.Round(valor * 10)).ToString(new string('0', largura), CultureInfo.InvariantCulture);
            var e = Estado;
            return Dec(e.Temperatura.Value + e.Diferenca, 3) + Dec(e.Umidade, 3) + Dec(e.SetpointTemperatura, 3)
                + Dec(e.SetpointUmidade, 3) + e.MotorParado.ToString("00") + e.MotorLigado.ToString("00")
                + (e.Diferenca < 0 ? "1" : "0") + Dec(Math.Abs(e.Diferenca), 2) + e.TipoControle;
        }

        /// <summary>New readings, as the sensors would give them; a fresh frame follows.</summary>
        public void NovaLeitura(double temperatura, double umidade)
        {
            Estado.Temperatura = temperatura;
            Estado.Umidade = umidade;
            NotificarSeInscrito();
        }

        internal void Receber(byte[] pedaco)
        {
            string comando;
            lock (_trava)
            {
                _recebido.AddRange(pedaco);
                var texto = System.Text.Encoding.UTF8.GetString(_recebido.ToArray());
                // c, r, w and d end in |@@; the others in |@.
                var fim = texto.Length > 2 && "crwd".Contains(texto[2]) ? "|@@" : "|@";
                if (!texto.EndsWith(fim)) return;
                _recebido.Clear();
                comando = texto;
            }
            Dispositivos.Saida($"[{Dispositivo.Name}] recebeu {comando}");
            Aplicar(comando);
            NotificarSeInscrito();
        }

        void Aplicar(string comando)
        {
            var campos = comando.Split('|');
            if (campos.Length < 3 || campos[0] != "*") return;
            var valores = campos[2].Split('!');
            double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);
            var e = Estado;
            switch (campos[1])
            {
                case "p":
                    e.SetpointTemperatura = Num(valores[0]);
                    e.SetpointUmidade = Num(valores[1]);
                    e.MotorParado = int.Parse(valores[2]);
                    e.MotorLigado = int.Parse(valores[3]);
                    break;
                case "c":
                    // The value is what the user's thermometer shows; the difference is kept within ±5 °C.
                    e.Diferenca = Math.Round(Math.Clamp(Num(valores[0]) - e.Temperatura.Value, -5, 5), 1);
                    break;
                case "r":
                    e.Diferenca = 0;
                    break;
                case "t":
                    e.TipoControle = int.Parse(valores[0]);
                    break;
                case "w":
                    e.NomeRede = valores[0];
                    e.SenhaRede = valores.Length > 1 ? valores[1] : "";
                    break;
                case "d":
                    e.NomeRede = e.SenhaRede = "";
                    break;
                case "a":
                case "u":
                case "m":
                    Dispositivos.Saida($"[{Dispositivo.Name}] testando a saída {campos[1]}");
                    break;
            }
        }

        internal void IniciarNotificacoes()
        {
            lock (_trava)
                _timer ??= new Timer(_ => NotificarSeInscrito(), null, 3000, 3000);
        }

        internal void PararNotificacoes()
        {
            lock (_trava)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        void NotificarSeInscrito()
        {
            if (_timer is not null && Dispositivo.Conectado)
                Notificacao.Notificar(Quadro());
        }
    }
}
