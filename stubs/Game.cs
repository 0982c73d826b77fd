// Stand-in for the game's own classes: the fields and calls that the plug-in uses, doing plainly
// what their names say. The game itself is not here; the example host builds a small city of these.
using System;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class NewGameLocation : MonoBehaviour
{
    // What the game runs when an address is bought: the items lying there leave the city.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveAllInhabitantFurniture()
    {
        CityData.Instance.interactableDirectory.RemoveAll(it =>
            it.inInventory == null && (it.node?.gameLocation ?? it.spawnNode?.gameLocation) == this);
    }
}

public class NewAddress : NewGameLocation
{
    public ResidenceController residence;
    public List<Human> inhabitants = new List<Human>();
    public List<Human> owners = new List<Human>();

    public void RemoveInhabitant(Human human) => inhabitants.Remove(human);
    public void RemoveOwner(Human human) => owners.Remove(human);
    public void CalculateRoomOwnership() { }
}

public class NewFloor : UnityEngine.Object
{
    public List<NewAddress> addresses = new List<NewAddress>();
}

public class NewNode
{
    public NewFloor floor;
    public NewGameLocation gameLocation;
}

public class NewRoom : UnityEngine.Object
{
    public NewGameLocation gameLocation;
    public NewAddress GetAddress() => gameLocation as NewAddress;
}

public class ResidenceController : UnityEngine.Object
{
    public NewAddress address;
    public ResidencePreset preset;
}

public class ResidencePreset : UnityEngine.Object
{
    public bool enableForSale;
}

public class Human : MonoBehaviour
{
    public int humanID;
    public bool isHomeless;
    public NewAddress home;
    public ResidenceController residence;
    public Interactable sleepPosition;
    public NewAIController ai;
    public List<NewAddress> keyring = new List<NewAddress>();

    public void RemoveFromKeyring(NewAddress address) => keyring.Remove(address);
    public void SetResidence(ResidenceController newResidence, bool removePrevious) => residence = newResidence;
}

public class Citizen : Human { }

public class Player : Human
{
    public static Player Instance;
    public NewNode currentNode;
    public NewRoom currentRoom;
    public List<NewAddress> apartmentsOwned = new List<NewAddress>();
}

public class NewAIController
{
    public List<NewAIGoal> goals = new List<NewAIGoal>();
    public int ticks;

    public void AITick(bool forceUpdatePriorities, bool ignoreRepeatDelays) => ticks++;
}

public class NewAIGoal
{
    public NewAIController ai;
    public NewGameLocation gameLocation;
    public NewGameLocation passedGameLocation;

    public void Remove() => ai.goals.Remove(this);
}

public class InteractablePreset : UnityEngine.Object
{
    public bool readingEnabled;
}

public class FurnitureLocation
{
    public List<Interactable> integratedInteractables = new List<Interactable>();
}

public class Interactable
{
    private static long pointers;
    /// <summary>
    /// Each new instance takes the next value of a static counter (1, 2, 3 and so on), so the value
    /// identifies an object within one run but is no native object address. On the game's IL2CPP
    /// interop types, Pointer is that native address.
    /// </summary>
    public IntPtr Pointer { get; } = new IntPtr(++pointers);
    public string name;
    public InteractablePreset preset;
    public NewNode node, spawnNode;
    public Human inInventory, belongsTo, writer, reciever;
    public FurnitureLocation furnitureParent;
    // Set on what the game needs kept, such as case evidence.
    public bool needed;

    public bool IsSafeToDelete(bool evenIfInInventory) => !needed;
    public void SafeDelete(bool removeFromSave) => CityData.Instance.interactableDirectory.Remove(this);
    public void SetInInventory(Human human) => inInventory = human;
}

public class CityData : MonoBehaviour
{
    public static CityData Instance;
    public string seed;
    public List<Citizen> citizenDirectory = new List<Citizen>();
    public List<ResidenceController> residenceDirectory = new List<ResidenceController>();
    public List<Interactable> interactableDirectory = new List<Interactable>();
}

public class SessionData : MonoBehaviour
{
    public static SessionData Instance;
    public float gameTime;
}

public class GameplayController : MonoBehaviour
{
    public static GameplayController Instance;
    public List<NewAddress> forSale = new List<NewAddress>();
}

public class CitizenBehaviour : MonoBehaviour
{
    // The game's listing pass: each empty residence whose preset allows sale goes on the market.
    public void UpdateForSale()
    {
        foreach (ResidenceController rc in CityData.Instance.residenceDirectory)
            if (rc.preset.enableForSale && rc.address.inhabitants.Count == 0 && !GameplayController.Instance.forSale.Contains(rc.address))
                GameplayController.Instance.forSale.Add(rc.address);
    }
}

public class Toolbox : MonoBehaviour
{
    public static Toolbox Instance;
    public System.Collections.Generic.Dictionary<Human, NewRoom> hotelBookings = new System.Collections.Generic.Dictionary<Human, NewRoom>();

    public NewRoom GetHotelRoom(Human guest) => hotelBookings.TryGetValue(guest, out NewRoom room) ? room : null;
}

public static class InterfaceControls
{
    public enum Icon { target }
}

public static class GameMessageController
{
    public enum PingOnComplete { No }
}

public class InterfaceController : MonoBehaviour
{
    public static InterfaceController Instance;
    public enum GameMessageType { notification }

    // The on-screen line goes to the console.
    public void NewGameMessage(GameMessageType type, int number, string text, InterfaceControls.Icon icon,
        object sound, bool colourOverride, object colour, int mergeType, float delay, object moveTo,
        GameMessageController.PingOnComplete ping, object mergeKey, object graphic, object target)
        => Console.WriteLine("[On screen] " + text);
}

public class MurderController : MonoBehaviour
{
    // What the game runs when a game starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartGame() { }
}
