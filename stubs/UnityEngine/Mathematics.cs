namespace Unity.Mathematics
{
    public struct half {}
}
