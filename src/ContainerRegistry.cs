using System.Collections.Generic;

namespace PeldeBex.Stoker
{
    /// <summary>
    /// Every container in the loaded world, kept by the container patches, so the range search
    /// does not have to look through every object.
    /// </summary>
    internal static class ContainerRegistry
    {
        private static readonly List<Container> All = new List<Container>();

        public static void Add(Container container)
        {
            if (container != null && !All.Contains(container))
            {
                All.Add(container);
            }
        }

        public static void Remove(Container container)
        {
            All.Remove(container);
        }

        /// <summary>Every live container. Destroyed ones compare equal to null and are dropped.</summary>
        public static List<Container> Alive()
        {
            All.RemoveAll(container => container == null);
            return All;
        }
    }
}
