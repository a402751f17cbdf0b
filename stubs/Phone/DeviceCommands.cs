// The phone's commands for the Bluetooth LE devices around it (stubs/Plugin.BLE).
using System.Globalization;
using Android.Phone;
using Plugin.BLE;

static class DeviceCommands
{
    public static void Register()
    {
        Phone.Commands["bt"] = ("bt on|off  turns the phone's Bluetooth radio on or off (off drops every link)", Radio);
        Phone.Commands["range"] = ("range <name> in|out  brings a device into range or takes it out (out drops its link)", Range);
        Phone.Commands["reading"] = ("reading <name> <temperature> <humidity>  new sensor readings of a thermostat (a fresh frame follows)", Reading);
    }

    static void Radio(string state)
    {
        var on = state == "on" ? true : state == "off" ? false : throw new ArgumentException("use bt on ou bt off");
        Android.Bluetooth.BluetoothAdapter.DefaultAdapter.IsEnabled = on;
        if (!on)
            foreach (var device in Dispositivos.Todos)
                device.Desconectar();
        PhoneLog.Write("Bluetooth " + (on ? "ligado" : "desligado"));
    }

    static void Range(string args)
    {
        // The name may hold spaces ("Fone JBL"): the state is the last word.
        var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var device = Device(string.Join(' ', parts.SkipLast(1)));
        var state = parts.LastOrDefault();
        if (state == "in")
            device.NoAlcance = true;
        else if (state == "out")
            device.SairDoAlcance();
        else
            throw new ArgumentException("use range <nome> in ou range <nome> out");
        PhoneLog.Write($"{device.Name} {(device.NoAlcance ? "ao alcance" : "fora de alcance")}");
    }

    static void Reading(string args)
    {
        var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
            throw new ArgumentException("use reading <nome> <temperatura> <umidade>");
        var name = string.Join(' ', parts.SkipLast(2));
        var termostato = Device(name).TermostatoPrivelor ?? throw new ArgumentException($"{name} não é um termostato");
        double Number(string text) => double.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);
        termostato.NovaLeitura(Number(parts[^2]), Number(parts[^1]));
        PhoneLog.Write($"[{name}] leu {termostato.Estado.Temperatura} °C e {termostato.Estado.Umidade} %");
    }

    static Dispositivo Device(string name)
        => Dispositivos.Procurar(name) ?? throw new ArgumentException($"não há dispositivo \"{name}\" (veja o arquivo BLE_DEVICES)");
}
