using System;
using System.Threading.Tasks;

namespace Brimerel.MIP.Platform.Domain
{
    public interface IFacade : IDisposable
    {
    }

    public interface IFacadeActionManager
    {
        void AddTask(IFacade sender, Task task);

        void RemoveTask(IFacade sender, Task task);
    }

    public interface ILoginFacade : IFacade
    {
    }

    public interface IExecutionFacade : IFacade
    {
    }

    public interface IInstrumentFacade : IFacade
    {
    }

    public interface ISessionFacade : IFacade
    {
    }

    public interface ISessionBrowserFacade : IFacade
    {
    }

    public interface ISettingsFacade : IFacade
    {
    }

    /// <summary>
    /// Hands out the service implementations that the caller exports.
    /// </summary>
    public interface IContainer
    {
        T GetExportedValue<T>();
    }

    /// <summary>
    /// The outcome of a facade operation: its result, or the fault that ended it.
    /// </summary>
    public class GenericEvent<T>
    {
        public T Result { get; set; }

        public ExceptionEvent Exception { get; set; }
    }

    public class ExceptionEvent
    {
        public string ErrorMessage { get; set; }

        public Exception Exception { get; set; }
    }
}
