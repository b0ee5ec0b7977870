using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALVOLIX.Services;

namespace ZALVOLIX.ViewModels.Dialogs;

/// <summary>
/// ViewModel para el diálogo de datos de cliente y encabezado del informe.
/// Gestiona la lista de clientes y el guardado de la configuración y de los clientes.
/// </summary>
public sealed partial class ReportViewModel : ObservableObject {
    private readonly IConfigurationService _config;

    // ===== Empresa =====
    [ObservableProperty] private string _companyName = string.Empty;
    [ObservableProperty] private string _companyInfo = string.Empty;

    // ===== Cliente =====
    public ObservableCollection<string> ClientNames { get; } = new();

    /// <summary>
    /// These notifications re-run HasClientName so both buttons enable or disable as the name is
    /// typed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveClientCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteClientCommand))]
    private string _selectedClientName = string.Empty;

    [ObservableProperty] private string _clientInfo = string.Empty;

    // ===== Operario =====
    [ObservableProperty] private string _operatorName = string.Empty;

    // ===== Observaciones =====
    [ObservableProperty] private string _observations = string.Empty;

    public ReportViewModel(IConfigurationService configService) {
        _config = configService;

        CompanyName = _config.Settings.CompanyName;
        CompanyInfo = _config.Settings.CompanyInfo;

        foreach (string name in _config.Clients.Keys) ClientNames.Add(name);
    }

    /// <summary>True si el usuario aceptó el diálogo.</summary>
    public bool Accepted { get; private set; }

    // ===== Comandos =====

    [RelayCommand]
    private void Accept() {
        // Guardar cliente actual si hay nombre
        SaveCurrentClient();

        // Guardar empresa en la configuración
        _config.Settings.CompanyName = CompanyName;
        _config.Settings.CompanyInfo = CompanyInfo;
        // Client additions and deletions made with the buttons only change the in-memory
        // dictionary; this call is what writes them out, so they reach disk only on Accept.
        _config.SaveClients();
        _config.SaveSettings();

        Accepted = true;
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private void Cancel() {
        // Cancel saves nothing but does not undo client edits already applied to the shared
        // in-memory dictionary.
        Accepted = false;
        RequestClose?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(HasClientName))]
    private void SaveClient() {
        SaveCurrentClient();
        RefreshClientList();
    }

    [RelayCommand(CanExecute = nameof(HasClientName))]
    private void DeleteClient() {
        // The key is the trimmed name, so " Acme " removes "Acme". SelectClient looks names up
        // untrimmed.
        string name = SelectedClientName.Trim();
        if (string.IsNullOrEmpty(name)) return;

        if (_config.Clients.ContainsKey(name))
            _config.Clients.Remove(name);

        SelectedClientName = string.Empty;
        ClientInfo = string.Empty;
        RefreshClientList();
    }

    /// <summary>Carga los datos de un cliente cuando el usuario selecciona de la lista.</summary>
    public void SelectClient(string name) {
        SelectedClientName = name ?? string.Empty;
        // An unknown or empty name keeps the previous ClientInfo, so the text box is not cleared.
        if (!string.IsNullOrEmpty(name) && _config.Clients.TryGetValue(name, out string? info))
            ClientInfo = info;
    }

    /// <summary>Evento solicitado por el ViewModel para cerrar el diálogo.</summary>
    public event Action? RequestClose;

    // ===== Helpers privados =====

    private bool HasClientName() => !string.IsNullOrWhiteSpace(SelectedClientName);

    private void SaveCurrentClient() {
        // Trimming here keeps padded and unpadded names from becoming separate clients. A blank
        // name saves nothing.
        string name = SelectedClientName.Trim();
        if (string.IsNullOrEmpty(name)) return;

        // This is an upsert: an existing client's details are overwritten with no prompt.
        if (_config.Clients.ContainsKey(name))
            _config.Clients[name] = ClientInfo;
        else
            _config.Clients.Add(name, ClientInfo);
    }

    private void RefreshClientList() {
        // Rebuilding the list keeps it in the dictionary's key order and drops deleted names.
        ClientNames.Clear();
        foreach (string name in _config.Clients.Keys) ClientNames.Add(name);
    }
}
