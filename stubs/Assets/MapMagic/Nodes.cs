// Stand-in for the terrain graph package (MapMagic.Nodes): the base of a graph node, the menu
// attribute that lists it, and the outlet marker a node's product travels through.
using System;
using System.Runtime.CompilerServices;
using Den.Tools;
using MapMagic.Products;

namespace MapMagic.Nodes
{
    /// <summary>A node that yields products of type T.</summary>
    public interface IOutlet<T> where T : class
    {
    }

    public abstract class Generator
    {
        /// <summary>A disengaged node still runs and stores an empty product.</summary>
        public bool enabled = true;

        /// <summary>Runs the node for one tile and stores its product in data.</summary>
        public abstract void Generate(TileData data, StopToken stop);

        /// <summary>Source file and line of the node, for the graph's "open code" command.</summary>
        public abstract (string, int) GetCodeFileLine();

        protected (string, int) GetCodeFileLineBase([CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            return (file, line);
        }
    }

    /// <summary>Where the node appears in the graph's create menu.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class GeneratorMenuAttribute : Attribute
    {
        public string menu;
        public string name;
        public bool disengageable;
        public Type colorType;
    }
}
