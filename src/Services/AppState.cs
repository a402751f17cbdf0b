/*
 * Holds the thermostat's readings, settings and session flags in one shared object that raises
 * PropertyChanged when a bound value changes. Most properties go through SetProperty, which writes
 * the backing field and notifies only when the new value differs under the type's default
 * equality. Values sit in two parallel groups with the same kinds of fields, one plain and one
 * with the Blue suffix. The view models shown check ModoDemonstracao before acting and read and
 * write TipoControleBlueState. Demo mode and the device-in-use properties notify on every
 * assignment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Privelor.Services
{
    public class AppState : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers the null-conditional call does nothing. The name defaults to the
        /// calling member's name.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns true only after a real change. For example, with TemperaturaState at "25",
        /// assigning "25" returns false and raises nothing, while assigning "26" stores it and
        /// raises PropertyChanged for TemperaturaState, because CallerMemberName supplies the
        /// calling property's name.
        /// </summary>
        private bool SetProperty<T>(ref T backingField, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingField, value)) return false;
            backingField = value;
            OnPropertyChanged(name);
            return true;
        }

        /// <summary>
        /// These values are held as strings, except for the timestamp and the two control-type
        /// fields, which are ints.
        /// </summary>
        private string _temperatura;
        private string _umidade;
        private string _setpointTemperatura;
        private string _setpointUmidade;
        private string _tempoMotorParado;
        private string _tempoMotorLigado;
        private string _diferenca;
        private int    _tipoControle;

        private DateTime _timeStamp;

        /// <summary>
        /// This is a second set of the same settings with the Blue suffix. The type-of-operation
        /// screen reads and writes TipoControleBlueState.
        /// </summary>
        private string _setpointTemperaturaBlue;
        private string _setpointUmidadeBlue;
        private string _tempoMotorParadoBlue;
        private string _tempoMotorLigadoBlue;
        private string _diferencaBlue;
        private int    _tipoControleBlue;

        private bool _modoDemonstracao;
        private string _deviceIdEmUso;
        private string _deviceNameEmUso;

        /// <summary>
        /// DateTime compares by value, so setting the same instant again raises no event.
        /// </summary>
        public DateTime timeStampState
        {
            get => _timeStamp;
            set => SetProperty(ref _timeStamp, value);
        }

        public string TemperaturaState
        {
            get => _temperatura;
            set => SetProperty(ref _temperatura, value);
        }

        public string UmidadeState
        {
            get => _umidade;
            set => SetProperty(ref _umidade, value);
        }

        public string SetpointTemperaturaState
        {
            get => _setpointTemperatura;
            set => SetProperty(ref _setpointTemperatura, value);
        }

        public string SetpointUmidadeState
        {
            get => _setpointUmidade;
            set => SetProperty(ref _setpointUmidade, value);
        }

        public string TempoMotorParadoState
        {
            get => _tempoMotorParado;
            set => SetProperty(ref _tempoMotorParado, value);
        }

        public string TempoMotorLigadoState
        {
            get => _tempoMotorLigado;
            set => SetProperty(ref _tempoMotorLigado, value);
        }

        public string DiferencaState
        {
            get => _diferenca;
            set => SetProperty(ref _diferenca, value);
        }

        public int TipoControleState
        {
            get => _tipoControle;
            set => SetProperty(ref _tipoControle, value);
        }

        public string SetpointTemperaturaBlueState
        {
            get => _setpointTemperaturaBlue;
            set => SetProperty(ref _setpointTemperaturaBlue, value);
        }

        public string SetpointUmidadeBlueState
        {
            get => _setpointUmidadeBlue;
            set => SetProperty(ref _setpointUmidadeBlue, value);
        }

        public string TempoMotorParadoBlueState
        {
            get => _tempoMotorParadoBlue;
            set => SetProperty(ref _tempoMotorParadoBlue, value);
        }

        public string TempoMotorLigadoBlueState
        {
            get => _tempoMotorLigadoBlue;
            set => SetProperty(ref _tempoMotorLigadoBlue, value);
        }

        public string DiferencaBlueState
        {
            get => _diferencaBlue;
            set => SetProperty(ref _diferencaBlue, value);
        }

        public int TipoControleBlueState
        {
            get => _tipoControleBlue;
            set => SetProperty(ref _tipoControleBlue, value);
        }

        /// <summary>
        /// This property and the two device properties below skip SetProperty, so every assignment
        /// raises PropertyChanged, even when the value is unchanged. Listeners see repeats.
        /// </summary>
        public bool ModoDemonstracao
        {
            get => _modoDemonstracao;
            set
            {
                _modoDemonstracao = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Armazena qual termostato (Guid em string) está EM USO.
        /// </summary>
        public string DeviceIdEmUso
        {
            get => _deviceIdEmUso;
            set
            {
                _deviceIdEmUso = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Armazena o nome do termostato em uso.
        /// </summary>
        public string DeviceNameEmUso
        {
            get => _deviceNameEmUso;
            set
            {
                _deviceNameEmUso = value;
                OnPropertyChanged();
            }
        }
    }
}
