namespace BepInEx.Bootstrap
{
    public static class Chainloader {}
}
