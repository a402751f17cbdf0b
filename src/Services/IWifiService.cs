namespace Privelor.Services
{
    /// <summary>
    /// Presta um método simples para obter o SSID do Wi-Fi atualmente conectado.
    /// </summary>
    public interface IWifiService
    {
        /// <summary>
        /// Retorna o SSID do Wi-Fi conectado (sem aspas). Se não houver Wi-Fi ou 
        /// permissão negada, retorna string.Empty.
        /// </summary>
        Task<string> GetConnectedSsidAsync();
    }
}
