using System;
using System.ServiceModel;

namespace WcfLib
{
    public enum WcfChannelState
    {
        Ok,
        WcfFaulted,     // Some aspect of WCF has faulted
        WcfClosed,      // WCF channel has been closed, no faults
        SolroviaFaulted    // Something went wrong outside of WCF - e.g. Automation client threw an exception
    }

    public interface IWcfClient<out TDirectInterface> : IDisposable where TDirectInterface : class
    {
        TDirectInterface ServerProxy { get; }
        WcfChannelState GetChannelState();
        event EventHandler ChannelRecreated;
        event EventHandler<Exception> WcfClientExceptionThrown;
    }
}
