/*
 * Shows the stored chocas as a list and navigates to the form for a new or existing record.
 * LoadCommand refills Chocas from FirebaseService. EditarCommand passes the chosen item's Id as
 * the query parameter the form reads.
 */
using System.Collections.ObjectModel;
using Privelor.Models;
using Privelor.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using System.Windows.Input;

namespace Privelor.ViewModels;

/// <summary>
/// Lists all stored chocas and provides navigation/new/edit
/// commands. Uses the shared AppState and FirebaseService.
/// </summary>
public class ChocasViewModel : BaseViewModel
{
    private readonly AppState _state;
    private readonly FirebaseService _firebaseService;

    public ObservableCollection<Choca> Chocas { get; } = new();

    public ICommand VoltarCommand { get; }
    public ICommand NovaCommand { get; }
    public ICommand EditarCommand { get; }
    public ICommand LoadCommand { get; }

    /// <summary>
    /// Constructor is resolved by the dependency injection container
    /// so services/state are injected automatically.
    /// </summary>
    public ChocasViewModel(FirebaseService firebaseService, AppState state)
    {
        _firebaseService = firebaseService;
        _state = state;

        VoltarCommand = new Command(async () => await Shell.Current.GoToAsync("//inicio"));
        NovaCommand = new Command(async () => await Shell.Current.GoToAsync("CadastrarChocasPage"));
        EditarCommand = new Command<Choca>(async choca =>
        {
            // The Id comes from LoadAsync, which copies each dictionary key onto its item.
            await Shell.Current.GoToAsync($"CadastrarChocasPage?Id={choca.Id}");
        });

        LoadCommand = CreateCommand(LoadAsync);
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Cleared before the fetch, so an empty result, including a failed fetch, leaves an
            // empty list.
            Chocas.Clear();
            var list = await _firebaseService.GetChocasAsync();
            foreach (var kv in list)
            {
                var c = kv.Value;
                // The key is the record id, written onto each item so editing can pass it on.
                c.Id = kv.Key;
                Chocas.Add(c);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }
}
