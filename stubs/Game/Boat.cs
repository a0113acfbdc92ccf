using FishNet.Object;
using UnityEngine;

public class Boat : NetworkBehaviour
{
    public bool TrySetDriver() { return false; }
}
public class BoatManager : NetworkBehaviour {}
public class BoatMotor : MonoBehaviour {}
public class BoatInteractable : MonoBehaviour
{
    public void Interact() {}
    public void Hover() {}
}
