using System.ServiceModel;

namespace VelmeVex
{
    /// <summary>
    /// Contract of the named pipe through which a second start hands its arguments to the running
    /// instance.
    /// </summary>
    [ServiceContract]
    public interface IWcfService
    {
        [OperationContract]
        void PassArguments(string[] args);
    }
}
