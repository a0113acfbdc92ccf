using FishNet.Object;
using UnityEngine;

public class Player : NetworkBehaviour {}
public class PlayerHolding : NetworkBehaviour
{
    public void MoveItemToHoldPosRot() {}
}
public class PlayerHands : NetworkBehaviour {}
public class HandTransforms : MonoBehaviour {}
public class PlayerInventory : NetworkBehaviour {}
public class PlayerPunching : NetworkBehaviour {}
public class Melee : Item {}
public class PlayerKillScore : NetworkBehaviour {}
public class PlayerUI : MonoBehaviour {}
public class WeaponUI : MonoBehaviour {}
public class Item : NetworkBehaviour {}
public class Disc : Item {}
public class Creature : NetworkBehaviour {}
public class Fish : Creature {}
