// Stand-in for WMI, which these Linux machines lack (ORMi is not served, and System.Management
// throws PlatformNotSupportedException off Windows): the members of ORMi and System.Management
// that the cmdlets call, working on a store of JSON files. A WMI namespace is a folder below the
// root that the environment variable WMI_STORE names (root\dalroto is root/dalroto there), and a
// class is the file <class>.json in it, a JSON array of its instances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ORMi
{
	public class WMIHelper
	{
		public WMIHelper(string scope)
		{
			Scope = new ManagementScope { Path = new ManagementPath { NamespacePath = scope } };
		}

		public ManagementScope Scope { get; }

		/// <summary>
		/// All instances of the class named as T
		/// </summary>
		public IEnumerable<T> Query<T>()
		{
			var path = new ManagementPath { NamespacePath = Scope.Path.NamespacePath, ClassName = typeof(T).Name };
			return path.ReadInstances().Select(instance => instance.ToObject<T>()).ToList();
		}
	}
}

namespace ORMi.Helpers
{
	public static class TypeHelper
	{
		public static string GetClassName(object instance) => instance.GetType().Name;

		public static ManagementObject GetManagementObject(ManagementClass managementClass, object instance) =>
			new ManagementObject(managementClass.Path, JObject.FromObject(instance));
	}
}

namespace System.Management
{
	public class ManagementPath
	{
		public string NamespacePath { get; set; }
		public string ClassName { get; set; }

		private string FilePath => Path.Combine(
			Environment.GetEnvironmentVariable("WMI_STORE") ?? Path.Combine(Path.GetTempPath(), "wmi"),
			NamespacePath.Replace('\\', '/'), ClassName + ".json");

		internal List<JObject> ReadInstances() =>
			File.Exists(FilePath) ? JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(FilePath)) : new List<JObject>();

		internal void WriteInstances(List<JObject> instances)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
			File.WriteAllText(FilePath, JsonConvert.SerializeObject(instances, Formatting.Indented));
		}
	}

	public class ManagementScope
	{
		public ManagementPath Path { get; set; }
	}

	public class ManagementClass
	{
		public ManagementClass(ManagementPath path)
		{
			Path = new ManagementPath { NamespacePath = path.NamespacePath, ClassName = path.ClassName };
		}

		public ManagementPath Path { get; }
	}

	public class ManagementObject
	{
		private readonly ManagementPath classPath;
		private readonly JObject properties;

		public ManagementObject(ManagementPath classPath, JObject properties)
		{
			this.classPath = classPath;
			this.properties = properties;
		}

		/// <summary>
		/// Stores the instance in its class; with CreateOnly an equal instance there is an error
		/// </summary>
		public void Put(PutOptions options)
		{
			var instances = classPath.ReadInstances();
			if (instances.Any(instance => JToken.DeepEquals(instance, properties)))
			{
				if (options.Type == PutType.CreateOnly)
					throw new InvalidOperationException($"The instance already exists in {classPath.ClassName}.");
				return;
			}
			instances.Add(properties);
			classPath.WriteInstances(instances);
		}
	}

	public enum PutType
	{
		UpdateOrCreate,
		CreateOnly
	}

	public class PutOptions
	{
		public PutType Type { get; set; }
	}
}
