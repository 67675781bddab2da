/*
 * Declares register, refresh and unregister calls for native push registration.
 */
namespace EvleVia.Services{
    public interface IPushNativeRegistrationService
    {

        void Unregister();

        void RefreshRegister();

        void Register();

    }
}
