/*
 * A saved thermostat entry whose nickname, network name and password raise PropertyChanged so that
 * bound views refresh. Id, the BLE id, the address and the name are plain properties that do not
 * notify. Id and Name default to null despite their non-null types, so whoever creates an entry
 * must set them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Privelor.Models
{
    public class Termostato : INotifyPropertyChanged
    {
        public string Id { get; set; } = null!;
        public string? BleGuid { get; set; }
        public string? DeviceAddress { get; set; }
        public string Name { get; set; } = null!;

        private string? _apelido;
        public string? Apelido
        {
            get => _apelido;
            set
            {
                // Assigning the current value again returns early, so no redundant event is
                // raised.
                if (_apelido == value) return;
                _apelido = value;
                OnPropertyChanged(nameof(Apelido));
            }
        }
        // ===== propriedades REDE e SENHA =====
        private string? _nomeRede;
        public string? NomeRede
        {
            get => _nomeRede;
            set
            {
                if (_nomeRede == value) return;
                _nomeRede = value;
                OnPropertyChanged(nameof(NomeRede));
            }
        }

        private string? _senha;
        public string? Senha
        {
            get => _senha;
            set
            {
                if (_senha == value) return;
                _senha = value;
                OnPropertyChanged(nameof(Senha));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The setters pass the property name explicitly; a call with no argument gets the calling
        /// member's name from CallerMemberName.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));

    }
}
