// Stand-in for the camera maker's .NET SDK, which no package registry serves.
// Written only from what its callers (src/Blackfly.cs and the main window) need.
using System;
using System.Collections.Generic;

namespace SpinnakerNET.GenApi
{
    /// <summary>A camera setting; writing it while not writable throws SpinnakerException.</summary>
    public interface INode
    {
        bool IsReadable { get; }
        bool IsWritable { get; }
    }

    public interface INodeMap
    {
        /// <summary>The node of that name and type, or null.</summary>
        T GetNode<T>(string name) where T : class;
    }

    public interface IInteger : INode
    {
        long Value { get; set; }
    }

    public interface IFloat : INode
    {
        double Value { get; set; }
    }

    public interface IBool : INode
    {
        bool Value { get; set; }
    }

    public interface ICommand : INode
    {
        void Execute();
    }

    public interface IEnumEntry
    {
        long Value { get; }
        string Symbolic { get; }
        bool IsReadable { get; }
    }

    public interface IEnum : INode
    {
        /// <summary>Set from an entry's Value or from its Symbolic.</summary>
        EnumValue Value { get; set; }

        /// <summary>The entry of that name, or null.</summary>
        IEnumEntry GetEntryByName(string name);
    }

    /// <summary>An enumeration value given either by number or by symbolic name.</summary>
    public struct EnumValue
    {
        internal readonly long Number;
        internal readonly string Symbolic;

        internal EnumValue(long number, string symbolic)
        {
            Number = number;
            Symbolic = symbolic;
        }

        public static implicit operator EnumValue(long number)
        {
            return new EnumValue(number, null);
        }

        public static implicit operator EnumValue(string symbolic)
        {
            return new EnumValue(-1, symbolic ?? "");
        }

        public override string ToString()
        {
            return Symbolic ?? Number.ToString();
        }
    }

    internal abstract class Node : INode
    {
        private readonly Func<bool> writable;

        protected Node(string name, Func<bool> writable)
        {
            Name = name;
            this.writable = writable;
        }

        public string Name { get; }

        /// <summary>
        /// Every node reports readable here, while in the real SDK readability follows the node's
        /// access mode and can be false.
        /// </summary>
        public bool IsReadable { get; } = true;

        public bool IsWritable
        {
            get { return writable(); }
        }

        protected void CheckWritable()
        {
            if (!IsWritable)
            {
                throw new SpinnakerException(string.Format("Node {0} is not writable.", Name));
            }
        }
    }

    internal class ValueNode<T> : Node
    {
        private T value;

        public ValueNode(string name, T value, Func<bool> writable) : base(name, writable)
        {
            this.value = value;
        }

        public T Value
        {
            get { return value; }
            set
            {
                CheckWritable();
                this.value = value;
            }
        }

        /// <summary>Sets the value from inside the camera, bypassing the access check.</summary>
        public void Update(T newValue)
        {
            value = newValue;
        }
    }

    internal sealed class IntegerNode : ValueNode<long>, IInteger
    {
        public IntegerNode(string name, long value, Func<bool> writable) : base(name, value, writable)
        {
        }
    }

    internal sealed class FloatNode : ValueNode<double>, IFloat
    {
        public FloatNode(string name, double value, Func<bool> writable) : base(name, value, writable)
        {
        }
    }

    internal sealed class BoolNode : ValueNode<bool>, IBool
    {
        public BoolNode(string name, bool value, Func<bool> writable) : base(name, value, writable)
        {
        }
    }

    internal sealed class CommandNode : Node, ICommand
    {
        private readonly Action action;

        public CommandNode(string name, Action action, Func<bool> writable) : base(name, writable)
        {
            this.action = action;
        }

        public void Execute()
        {
            CheckWritable();
            action();
        }
    }

    internal sealed class EnumEntry : IEnumEntry
    {
        public EnumEntry(long value, string symbolic)
        {
            Value = value;
            Symbolic = symbolic;
        }

        public long Value { get; }
        public string Symbolic { get; }
        public bool IsReadable { get; } = true;
    }

    /// <summary>Entries get the values 0, 1, 2, ... in the order given; the first is current.</summary>
    internal sealed class EnumNode : Node, IEnum
    {
        private readonly string[] symbolics;
        private long current;

        public EnumNode(string name, Func<bool> writable, params string[] symbolics) : base(name, writable)
        {
            this.symbolics = symbolics;
        }

        public EnumValue Value
        {
            get { return new EnumValue(current, symbolics[current]); }
            set
            {
                CheckWritable();
                // Numbers are matched against list positions; in the real SDK entry values come
                // from the device description and need not run 0, 1, 2, so setting from
                // GetEntryByName(...).Value is the way that carries over.
                long index = value.Symbolic == null ? value.Number : Array.IndexOf(symbolics, value.Symbolic);
                if (index < 0 || index >= symbolics.Length)
                {
                    throw new SpinnakerException(string.Format("{0} has no entry {1}.", Name, value));
                }
                current = index;
            }
        }

        public IEnumEntry GetEntryByName(string name)
        {
            int index = Array.IndexOf(symbolics, name);
            return index < 0 ? null : new EnumEntry(index, name);
        }
    }

    internal sealed class NodeMap : INodeMap
    {
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();

        public T Add<T>(T node) where T : Node
        {
            nodes.Add(node.Name, node);
            return node;
        }

        public T GetNode<T>(string name) where T : class
        {
            Node node;
            return name != null && nodes.TryGetValue(name, out node) ? node as T : null;
        }
    }
}
