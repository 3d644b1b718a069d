// Stand-in for Spring.NET (not served for .NET Framework 4.8): a small container that reads the
// object definitions (id, optional second name, type) of objects.xml beside the program and
// creates each object once, when the context is first asked for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Spring.Context;
using Spring.Objects.Factory;

namespace Spring
{
}

namespace Spring.Objects.Factory
{
    /// <summary>
    /// An object that is told the id it is defined under.
    /// </summary>
    public interface IObjectNameAware
    {
        string ObjectName { set; }
    }
}

namespace Spring.Context
{
    public interface IApplicationContext
    {
        object GetObject(string name);
        T GetObject<T>();
        T GetObject<T>(string name);
        IDictionary<string, T> GetObjects<T>();
    }
}

namespace Spring.Context.Support
{
    public static class ContextRegistry
    {
        private static readonly Lazy<IApplicationContext> Context = new Lazy<IApplicationContext>(
            () => new XmlApplicationContext(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "objects.xml")));

        public static IApplicationContext GetContext()
        {
            return Context.Value;
        }
    }

    public class XmlApplicationContext : IApplicationContext
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _names = new Dictionary<string, object>();

        public XmlApplicationContext(string file)
        {
            foreach (var definition in XDocument.Load(file).Root.Elements("object"))
            {
                var id = (string)definition.Attribute("id");
                var instance = Activator.CreateInstance(Type.GetType((string)definition.Attribute("type"), true));
                if (instance is IObjectNameAware nameAware)
                    nameAware.ObjectName = id;
                _objects.Add(id, instance);
                _names.Add(id, instance);
                // The whole name attribute is registered as one alias here, while Spring.NET
                // splits a name list on commas, semicolons or spaces into several aliases.
                var name = (string)definition.Attribute("name");
                if (name != null)
                    _names.Add(name, instance);
            }
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException in this stub, whereas Spring.NET throws its
        /// own NoSuchObjectDefinitionException.
        /// </summary>
        public object GetObject(string name)
        {
            return _names.TryGetValue(name, out var instance)
                ? instance
                : throw new KeyNotFoundException($"No object named '{name}' is defined");
        }

        public T GetObject<T>()
        {
            return GetObjects<T>().Values.Single();
        }

        public T GetObject<T>(string name)
        {
            return (T)GetObject(name);
        }

        public IDictionary<string, T> GetObjects<T>()
        {
            return _objects.Where(pair => pair.Value is T).ToDictionary(pair => pair.Key, pair => (T)pair.Value);
        }
    }
}
