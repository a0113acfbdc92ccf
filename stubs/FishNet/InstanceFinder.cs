namespace FishNet
{
    public static class InstanceFinder {}
}
