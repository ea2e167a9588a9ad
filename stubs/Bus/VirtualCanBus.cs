// Stand-in for the CAN wire: the PCAN and Vector stand-ins, the talreTor converter stand-in and
// the simulated MUX units all hang on this one bus.
using System;
using System.Collections.Generic;

namespace priveRia.Stubs
{
    /// <summary>
    /// Delivers every frame to every other node, on the sender's thread.
    /// </summary>
    public static class VirtualCanBus
    {
        private static readonly List<Action<uint, byte[]>> Nodes = new List<Action<uint, byte[]>>();

        public static void Connect(Action<uint, byte[]> node)
        {
            lock (Nodes)
            {
                Nodes.Add(node);
            }
        }

        public static void Disconnect(Action<uint, byte[]> node)
        {
            lock (Nodes)
            {
                Nodes.Remove(node);
            }
        }

        public static void Send(Action<uint, byte[]> sender, uint id, byte[] data)
        {
            Action<uint, byte[]>[] nodes;
            lock (Nodes)
            {
                nodes = Nodes.ToArray();
            }

            foreach (var node in nodes)
            {
                if (node != sender)
                {
                    node(id, (byte[])data.Clone());
                }
            }
        }
    }
}
