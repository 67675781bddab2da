/*
 * Enumerates four states a Ciclo registration can report, including no status given.
 */
namespace EvleVia.ViewModels.CicloRegistro
{
    public enum CicloRegistrationStatus
    {
        NoStatusProvided,
        NoCicloId,
        CicloIdOk,
        CicloIdError
    }
}
