/*
 * Stand-in for the game's player types (assembly Assembly-CSharp): the avatar and its death, its
 * health with damage, the invincibility timer and the health RPC, the grabber, and the inventory
 * with its spots. Plain behaviour, written from what the plug-in looks up by name; it is not the
 * game's code. Methods that the plug-in patches are kept from being inlined.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public bool isLocalPlayer;
    public bool deadSet;
    public PlayerHealth playerHealth;

    /// <summary>
    /// An avatar that wakes on this machine is the local player's.
    /// </summary>
    private void Awake()
    {
        instance = this;
        isLocalPlayer = true;
        playerHealth = GetComponent<PlayerHealth>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public bool healthSet;
    public bool godMode;
    public float invincibleTimer;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;

    private void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
        photonView = GetComponent<PhotonView>();
        if (playerAvatar != null)
        {
            playerAvatar.playerHealth = this;
        }
    }

    private void Update()
    {
        if (invincibleTimer > 0f)
        {
            invincibleTimer -= Time.deltaTime;
        }
    }

    /// <summary>
    /// No damage while the invincibility timer runs, in god mode or once dead; at 0 the player
    /// dies.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex)
    {
        if (invincibleTimer > 0f || godMode || damage <= 0 || playerAvatar.deadSet)
        {
            return;
        }
        health -= damage;
        if (health <= 0)
        {
            health = 0;
            Death();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death()
    {
        playerAvatar.PlayerDeath(-1);
    }

    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool fromHost)
    {
        health = healthNew;
        maxHealth = healthMax;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    private void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
    }
}

public class InventorySpot
{
    /// <summary>
    /// The item this spot holds, or null.
    /// </summary>
    public ItemEquippable CurrentItem { get; set; }
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    private readonly List<InventorySpot> inventorySpots = new List<InventorySpot>();

    private void Awake()
    {
        instance = this;
        for (int i = 0; i < 3; i++)
        {
            inventorySpots.Add(new InventorySpot());
        }
    }

    public List<InventorySpot> GetAllSpots()
    {
        return inventorySpots;
    }
}
