namespace FishNet.Serializing
{
    public class Writer {}
    public sealed class PooledWriter : Writer {}
    public class Reader {}
    public sealed class PooledReader : Reader {}
}
