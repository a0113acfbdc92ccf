// Stand-in of FishNet's transport enums for running the plug-in here: the channel an RPC is sent on
// and the order kind; in one process every message arrives at once, in order.
namespace FishNet.Transporting
{
    public enum Channel : byte
    {
        Reliable = 0,
        Unreliable = 1
    }

    public enum DataOrderType
    {
        Default = 0,
        Last = 1
    }
}
