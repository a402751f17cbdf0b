using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Maui.Storage;
using Privelor.Models;

namespace Privelor.Services
{
    /// <summary>
    /// All thermostats are kept as one JSON array under a single Preferences key, and every save
    /// rewrites the whole list.
    /// </summary>
    public static class StorageService
    {
        const string Key = "SavedThermostats";

        public static List<Termostato> GetThermostats()
        {
            // The "[]" default yields an empty list when nothing has been saved yet.
            var json = Preferences.Default.Get(Key, "[]");
            return JsonSerializer.Deserialize<List<Termostato>>(json)
                   ?? new List<Termostato>();
        }

        public static void SaveThermostats(IEnumerable<Termostato> list)
        {
            // Every public property of Termostato is written, so all of them round-trip through
            // storage.
            var json = JsonSerializer.Serialize(list);
            Preferences.Default.Set(Key, json);
        }

        /// <summary>
        /// Salva ou atualiza um único termostato pelo MAC.
        /// - Se não existir, cria um novo.
        /// - Se já existir, atualiza os campos.
        /// - Retorna o Termostato final.
        /// </summary>
        public static Termostato SaveOrUpdateThermostat(string mac, string name, string? apelido = null, string? bleGuid = null)
        {
            var list = GetThermostats();
            // Ids are compared with exact, case-sensitive string equality, so MACs in different
            // casing count as different devices.
            var existing = list.FirstOrDefault(t => t.Id == mac);

            if (existing == null)
            {
                // Id and DeviceAddress are both set to mac. A blank apelido falls back to name.
                existing = new Termostato
                {
                    Id = mac,
                    Name = name,
                    Apelido = string.IsNullOrWhiteSpace(apelido) ? name : apelido,
                    DeviceAddress = mac,
                    BleGuid = bleGuid,
                };
                list.Add(existing);
            }
            else
            {
                // Name is always overwritten. A blank apelido or bleGuid keeps the previous value,
                // so this method cannot clear either one.
                existing.Name = name;
                if (!string.IsNullOrWhiteSpace(apelido))
                    existing.Apelido = apelido;
                if (!string.IsNullOrWhiteSpace(bleGuid))
                    existing.BleGuid = bleGuid;
            }

            SaveThermostats(list);
            return existing;
        }

        /// <summary>
        /// O Guid do Plugin.BLE (BleGuid) do termostato salvo com esse MAC, com o qual os comandos
        /// se conectam; lança se não houver termostato salvo com ele.
        /// </summary>
        public static Guid GetBleGuid(string mac)
            => Guid.Parse(GetThermostats().First(t => t.Id == mac).BleGuid);


    }
}
