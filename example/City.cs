// The example host's city: generated as the game would, small and with a fixed seed.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Builds one small scene by hand and installs it as the game's singletons, pointing each
    /// Instance field at the new object so that plug-in code reading those fields sees this city.
    /// Every engine object goes through Make into Objects, so Destroy can release the whole city
    /// when the host starts a new game.
    /// </summary>
    public class City
    {
        /// <summary>
        /// Copied into CityData.seed. The tests expect stored lines to begin with it, as in
        /// "4417|Flat|0.02", and expect lines carrying another seed to be left alone.
        /// </summary>
        public const string Seed = "4417";
        public readonly List<Object> Objects = new List<Object>();
        public readonly CityData Data;
        public readonly SessionData Session;
        public readonly GameplayController Gameplay;
        public readonly Toolbox Toolbox;
        public readonly MurderController Murder;
        public readonly NewFloor Floor;
        public readonly Player Player;
        public readonly Citizen[] Tenants;
        public readonly Citizen Landlord;
        // Where the player can stand, by lower-case name: each address's room, and the street.
        public readonly Dictionary<string, (NewRoom room, NewNode node)> Places = new Dictionary<string, (NewRoom, NewNode)>();
        // The citizens who were generated living at each address.
        public readonly Dictionary<NewAddress, List<Citizen>> Lived = new Dictionary<NewAddress, List<Citizen>>();
        private readonly ResidencePreset apartment;
        /// <summary>
        /// Counter for humanID: the player gets 1, then Ada Moss 2, Ben Rook 3 and Cy Vale 4.
        /// </summary>
        private int ids;

        /// <summary>
        /// The order matters. Singletons come first, since Address fills Data.residenceDirectory
        /// and Floor.addresses. Addresses come before the player, since MoveIn needs a home and the
        /// street must already be in Places. Bought names come last, so a city rebuilt on load gets
        /// the player's earlier purchases back.
        /// </summary>
        public City(float clock, IEnumerable<string> bought)
        {
            Data = CityData.Instance = Make<CityData>("CityData");
            Data.seed = Seed;
            Session = SessionData.Instance = Make<SessionData>("SessionData");
            Session.gameTime = clock;
            Gameplay = GameplayController.Instance = Make<GameplayController>("GameplayController");
            Toolbox = Toolbox.Instance = Make<Toolbox>("Toolbox");
            InterfaceController.Instance = Make<InterfaceController>("InterfaceController");
            Make<CitizenBehaviour>("CitizenBehaviour");
            Murder = Make<MurderController>("MurderController");
            Floor = Make<NewFloor>("Ground floor");
            apartment = Make<ResidencePreset>("Apartment");

            // The shop gets no ResidenceController. The street is placed but never added to
            // Floor.addresses, so Find("street") is null while Places still has it.
            NewAddress home = Address("Home", true), flat = Address("Flat", true);
            Address("Hotel room", true);
            Address("Empty flat", true);
            NewAddress shop = Address("Shop", false);
            Place(Make<NewGameLocation>("Street"));

            Player = Player.Instance = Make<Player>("Player");
            Player.humanID = ++ids;
            MoveIn(Player, home);
            home.owners.Add(Player);
            Player.currentRoom = Places["street"].room;
            Player.currentNode = Places["street"].node;
            // Only the player is booked, so GetHotelRoom returns null for anyone else.
            Toolbox.hotelBookings[Player] = Places["hotel room"].room;

            Tenants = new[] { Person("Ada Moss", flat), Person("Ben Rook", flat) };
            // The landlord has no home, so he is in no inhabitants list and no Lived entry, yet he
            // owns the flat.
            Landlord = Person("Cy Vale", null);
            flat.owners.Add(Tenants[0]);
            flat.owners.Add(Landlord);
            foreach (Citizen tenant in Tenants)
            {
                tenant.sleepPosition = Item("Bed", flat, tenant);
                Item("Wallet", flat, tenant);
                // Each tenant gets one goal at the flat and one at the shop; the tests expect one
                // to remain after the default move-out.
                foreach (NewGameLocation at in new NewGameLocation[] { flat, shop })
                    tenant.ai.goals.Add(new NewAIGoal { ai = tenant.ai, gameLocation = at });
            }
            // Each item here probes a rule the tests check: an unowned readable letter Ada wrote,
            // a note of Ben's marked needed, a readable calendar, and an envelope built into a
            // desk.
            Item("Letter", flat, null, true).writer = Tenants[0];
            Item("Note", flat, Tenants[1]).needed = true;
            Item("Calendar", flat, Tenants[0], true);
            var desk = new FurnitureLocation();
            desk.integratedInteractables.Add(Item("Envelope", flat, Tenants[0]));
            desk.integratedInteractables[0].furnitureParent = desk;

            foreach (string name in bought)
            {
                NewAddress owned = Find(name);
                owned.owners.Add(Player);
                Player.apartmentsOwned.Add(owned);
            }
        }

        public NewAddress Find(string name) => Floor.addresses.FirstOrDefault(a => a.name.ToLowerInvariant() == name.ToLowerInvariant());

        // The items lying at the address, not in anyone's inventory.
        public IEnumerable<Interactable> LyingAt(NewAddress address) =>
            Data.interactableDirectory.Where(it => it.inInventory == null && it.node?.gameLocation == address);

        // An item lying at an address, in the city's directory.
        public Interactable Item(string preset, NewAddress at, Human belongsTo, bool readable = false)
        {
            var kind = Make<InteractablePreset>(preset);
            kind.readingEnabled = readable;
            // All items at an address share its node from Places, so node.gameLocation is that
            // address, which LyingAt matches on. The at argument must be an address made by
            // Address, or the lookup throws KeyNotFoundException.
            var item = new Interactable { name = preset, preset = kind, belongsTo = belongsTo, node = Places[at.name.ToLowerInvariant()].node };
            Data.interactableDirectory.Add(item);
            return item;
        }

        public void Destroy()
        {
            foreach (Object o in Objects) Object.Destroy(o);
        }

        private T Make<T>(string name) where T : Object, new()
        {
            var o = new T { name = name };
            Objects.Add(o);
            return o;
        }

        private NewAddress Address(string name, bool residence)
        {
            NewAddress a = Make<NewAddress>(name);
            Floor.addresses.Add(a);
            Place(a);
            Lived[a] = new List<Citizen>();
            if (!residence) return a;
            a.residence = Make<ResidenceController>(name);
            a.residence.address = a;
            a.residence.preset = apartment;
            Data.residenceDirectory.Add(a.residence);
            return a;
        }

        private void Place(NewGameLocation location)
        {
            NewRoom room = Make<NewRoom>(location.name);
            room.gameLocation = location;
            Places[location.name.ToLowerInvariant()] = (room, new NewNode { floor = Floor, gameLocation = location });
        }

        private Citizen Person(string name, NewAddress home)
        {
            Citizen c = Make<Citizen>(name);
            c.humanID = ++ids;
            c.ai = new NewAIController();
            Data.citizenDirectory.Add(c);
            // Nothing removes a citizen from Lived, so Show still lists tenants after eviction;
            // the player is moved in directly and never appears there.
            if (home != null) { MoveIn(c, home); Lived[home].Add(c); }
            return c;
        }

        /// <summary>
        /// Sets the four links an eviction has to undo: the inhabitants list, home, residence and a
        /// key.
        /// </summary>
        private static void MoveIn(Human h, NewAddress home)
        {
            home.inhabitants.Add(h);
            h.home = home;
            h.residence = home.residence;
            h.keyring.Add(home);
        }
    }
}
