/*
 * Contract for calling a service method by service type name and method name, plus a parameterless
 * Ping.
 */
namespace PublicSphere
{
    interface IExcutor
    {
        object Excute(string serviceType, string method, params string[] jsonParams);

        void Ping();
    }
}
