// Stand-in for the game's IL2CPP collections (Il2CppSystem): a list as the managed one.
namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
