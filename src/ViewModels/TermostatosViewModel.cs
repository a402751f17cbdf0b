/*
 * Lists the thermostats saved by StorageService and lets the user rename one, delete one or make
 * one the default device. Each change reads the whole stored list, edits it and saves it back,
 * then notifies the start page through WeakReferenceMessenger. Choosing a default also writes the
 * DeviceId and DeviceName preferences and turns off demo mode. Load must be called to fill
 * Termostatos, and deletion calls it again.
 */
using Privelor.Messages;
using Privelor.Models;
using Privelor.Services;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Privelor.ViewModels;

public class TermostatosViewModel : BaseViewModel
{
    private readonly AppState _state;

    public ObservableCollection<Termostato> Termostatos { get; } = new();

    public ICommand SalvarCommand { get; }
    public ICommand GerenciarCommand { get; }
    public ICommand ExcluirCommand { get; }
    public ICommand VoltarCommand { get; }

    public TermostatosViewModel(AppState state)
    {
        _state = state;

        SalvarCommand = new Command<Termostato>(OnSalvar);
        ExcluirCommand = new Command<Termostato>(OnExcluir);
        VoltarCommand = new Command(async () => await Shell.Current.GoToAsync("//inicio"));

        // The IsBusy guard ignores taps while an earlier choice is still being confirmed or
        // navigated.
        GerenciarCommand = new Command<Termostato>(async t =>
        {
            if (IsBusy) return;
            try
            {
                IsBusy = true; // liga spinner

                // simula o comportamento da inicioPage ao selecionar termostato
                await ExecuteGerenciarAsync(t);
            }
            finally
            {
                IsBusy = false; // desliga spinner
            }
        });
    }

    public void Load()
    {
        Termostatos.Clear();
        foreach (var t in StorageService.GetThermostats())
            Termostatos.Add(t);
    }

    /// <summary>
    /// Only the nickname is copied into the stored entry. An unknown Id saves the list unchanged,
    /// and the message with the new nickname is still sent.
    /// </summary>
    private void OnSalvar(Termostato t)
    {
        var all = StorageService.GetThermostats();
        var existing = all.FirstOrDefault(x => x.Id == t.Id);
        if (existing != null)
        {
            existing.Apelido = t.Apelido;
        }
        StorageService.SaveThermostats(all);

        // Avisar o InicioPage para atualizar o apelido se for o termostato atual
        WeakReferenceMessenger.Default.Send(new ApelidoAlteradoMessage(t.Apelido));
    }

    /// <summary>
    /// The preferences and AppState are updated and the wifi status is sent before navigating back.
    /// The reload message is sent only after navigation completes.
    /// </summary>
    private async Task ExecuteGerenciarAsync(Termostato t)
    {
        var escolhido = await Application.Current.MainPage.DisplayAlert(
            "Gerenciar",
            $"Deseja definir o Termostato \"{t.Name}\" como padrão?",
            "Sim", "Não");

        if (!escolhido) return;

        // Salva como padrão
        Preferences.Default.Set("DeviceId", t.Id);
        Preferences.Default.Set("DeviceName", t.Name);

        _state.DeviceIdEmUso = t.Id;
        _state.ModoDemonstracao = false;

        WeakReferenceMessenger.Default.Send(new ConnectionStatusChangedMessage("wifi"));

        // Voltar para InicioPage
        await Shell.Current.GoToAsync("//inicio");

        // Forçar reload dos termostatos salvos na InicioPage
        WeakReferenceMessenger.Default.Send(new CommunityToolkit.Mvvm.Messaging.Messages.ValueChangedMessage<bool>(true));
    }

    /// <summary>
    /// Removes every stored entry with that Id. It clears the default-device preferences only if
    /// they pointed at this thermostat, and refreshes the local list before returning to the start
    /// page. Because the method is async void, an exception is not passed back to the command.
    /// </summary>
    private async void OnExcluir(Termostato t)
    {
        var confirmar = await Application.Current.MainPage.DisplayAlert(
            "Excluir",
            $"Deseja excluir o Termostato \"{t.Name}\"?",
            "Sim", "Não");

        if (!confirmar)
            return;

        var all = StorageService.GetThermostats();
        all.RemoveAll(x => x.Id == t.Id);

        StorageService.SaveThermostats(all);

        // Se o t. excluído era o t. padrão, limpa a preferência
        if (Preferences.Default.Get("DeviceId", "") == t.Id)
        {
            Preferences.Default.Remove("DeviceId");
            Preferences.Default.Remove("DeviceName");
        }

        Load();

        // Voltar para InicioPage
        await Shell.Current.GoToAsync("//inicio");

        // Forçar reload dos termostatos salvos na InicioPage
        WeakReferenceMessenger.Default.Send(new CommunityToolkit.Mvvm.Messaging.Messages.ValueChangedMessage<bool>(true));
    }
}
