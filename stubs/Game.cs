// Stand-in for the game's own classes that the plug-in patches and reads: the weapon selection
// with its spawn bag, and the matchmaking state. Only the game's part that the plug-in relies on.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Whether the current match is online.
/// </summary>
public static class MatchmakingHandler
{
    public static bool IsNetworkMatch;
}

/// <summary>
/// The game's weapon list and the spawn bag that weapons are drawn from.
/// </summary>
public class WeaponSelectionHandler : MonoBehaviour
{
    /// <summary>
    /// A weapon as the selection menu shows it.
    /// </summary>
    public class SingleWeaponUI
    {
        public string Category;
        public string WeaponName;
        public byte WeaponIndex;
        public int Rarity;
        public bool On;
    }

    /// <summary>
    /// Host part: the game's weapons, filled before the handler starts.
    /// </summary>
    public static readonly List<SingleWeaponUI> GameWeapons = new List<SingleWeaponUI>();

    private readonly System.Random random = new System.Random();
    private List<byte> m_WeaponRaritiesArray = new List<byte>();
    private List<SingleWeaponUI> m_Weapons;

    private void Awake()
    {
        InitWeaponList();
        GenerateWeaponRarityArray();
    }

    private void InitWeaponList()
    {
        m_Weapons = new List<SingleWeaponUI>(GameWeapons);
    }

    /// <summary>
    /// Builds the bag anew: each weapon that is on gets as many tickets as its rarity.
    /// </summary>
    private void GenerateWeaponRarityArray()
    {
        m_WeaponRaritiesArray.Clear();
        foreach (SingleWeaponUI weapon in m_Weapons)
        {
            if (GetActiveStateForWeapon(weapon))
            {
                for (int i = 0; i < weapon.Rarity; i++)
                {
                    m_WeaponRaritiesArray.Add(weapon.WeaponIndex);
                }
            }
        }
    }

    private bool GetActiveStateForWeapon(SingleWeaponUI weapon)
    {
        return weapon.On;
    }

    /// <summary>
    /// Draws one ticket from the bag: a weapon index, or -1 when the bag is empty.
    /// </summary>
    public int GetRandomWeaponIndex()
    {
        return m_WeaponRaritiesArray.Count == 0 ? -1 : m_WeaponRaritiesArray[random.Next(m_WeaponRaritiesArray.Count)];
    }
}
