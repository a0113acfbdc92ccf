namespace FishNet.Connection
{
    public class NetworkConnection {}
}
