/*
 * Gives typed access to the D-Bus properties of secret-service objects through Tmds.DBus. Each
 * Properties class is a Dictionary-attributed bag whose member names match the remote property
 * names, so a whole property set can be read into one object. Each extension method reads or
 * writes one property by its name through GetAsync or SetAsync on the IService, ICollection, IItem
 * or ISecret proxy.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Tmds.DBus;

namespace secrets.DBus;

[DictionaryAttribute]
internal class ServiceProperties
{
	/// <summary>
	/// The initial values null, false and 0 are what these bags hold for any property that is not
	/// filled in.
	/// </summary>
	private ObjectPath[] _Collections = null;

	public ObjectPath[] Collections
	{
		get
		{
			return _Collections;
		}

		set
		{
			_Collections = value;
		}
	}
}

internal static class ServiceExtensions
{
	/// <summary>
	/// Returns the collections as object paths, each of which can then be addressed through
	/// ICollection.
	/// </summary>
	public static Task<ObjectPath[]> GetCollectionsAsync(this IService o)
		=> o.GetAsync<ObjectPath[]>("Collections");
}

[DictionaryAttribute]
internal class CollectionProperties
{
	private ObjectPath[] _Items = null;
	private string _Label = null;
	private bool _Locked = false;
	private ulong _Created = 0;
	private ulong _Modified = 0;

	public ObjectPath[] Items
	{
		get
		{
			return _Items;
		}

		set
		{
			_Items = value;
		}
	}

	public string Label
	{
		get
		{
			return _Label;
		}

		set
		{
			_Label = value;
		}
	}

	public bool Locked
	{
		get
		{
			return _Locked;
		}

		set
		{
			_Locked = value;
		}
	}

	public ulong Created
	{
		get
		{
			return _Created;
		}

		set
		{
			_Created = value;
		}
	}

	public ulong Modified
	{
		get
		{
			return _Modified;
		}

		set
		{
			_Modified = value;
		}
	}
}

internal static class CollectionExtensions
{
	public static Task<ObjectPath[]> GetItemsAsync(this ICollection o)
		=> o.GetAsync<ObjectPath[]>("Items");

	public static Task<string> GetLabelAsync(this ICollection o)
		=> o.GetAsync<string>("Label");

	public static Task<bool> GetLockedAsync(this ICollection o)
		=> o.GetAsync<bool>("Locked");

	public static Task<ulong> GetCreatedAsync(this ICollection o)
		=> o.GetAsync<ulong>("Created");

	public static Task<ulong> GetModifiedAsync(this ICollection o)
		=> o.GetAsync<ulong>("Modified");

	/// <summary>
	/// Label is the only collection property with a setter here. Items, Locked, Created and
	/// Modified can only be read through these extensions.
	/// </summary>
	public static Task SetLabelAsync(this ICollection o, string val)
		=> o.SetAsync("Label", val);
}

[DictionaryAttribute]
internal class ItemProperties
{
	private bool _Locked = false;
	/// <summary>
	/// Maps string keys to string values, and SetAttributesAsync replaces the whole map in one
	/// property write.
	/// </summary>
	private IDictionary<string, string> _Attributes = null;
	private string _Label = null;
	private string _Type = null;
	private ulong _Created = 0;
	private ulong _Modified = 0;

	public bool Locked
	{
		get
		{
			return _Locked;
		}

		set
		{
			_Locked = value;
		}
	}

	public IDictionary<string, string> Attributes
	{
		get
		{
			return _Attributes;
		}

		set
		{
			_Attributes = value;
		}
	}

	public string Label
	{
		get
		{
			return _Label;
		}

		set
		{
			_Label = value;
		}
	}

	public string Type
	{
		get
		{
			return _Type;
		}

		set
		{
			_Type = value;
		}
	}

	public ulong Created
	{
		get
		{
			return _Created;
		}

		set
		{
			_Created = value;
		}
	}

	public ulong Modified
	{
		get
		{
			return _Modified;
		}

		set
		{
			_Modified = value;
		}
	}
}

internal static class ItemExtensions
{
	public static Task<bool> GetLockedAsync(this IItem o)
		=> o.GetAsync<bool>("Locked");

	public static Task<IDictionary<string, string>> GetAttributesAsync(this IItem o)
		=> o.GetAsync<IDictionary<string, string>>("Attributes");

	public static Task<string> GetLabelAsync(this IItem o)
		=> o.GetAsync<string>("Label");

	public static Task<string> GetTypeAsync(this IItem o)
		=> o.GetAsync<string>("Type");

	public static Task<ulong> GetCreatedAsync(this IItem o)
		=> o.GetAsync<ulong>("Created");

	public static Task<ulong> GetModifiedAsync(this IItem o)
		=> o.GetAsync<ulong>("Modified");

	public static Task SetAttributesAsync(this IItem o, IDictionary<string, string> val)
		=> o.SetAsync("Attributes", val);

	public static Task SetLabelAsync(this IItem o, string val)
		=> o.SetAsync("Label", val);

	/// <summary>
	/// The item properties writable here are Attributes, Label and Type. Locked, Created and
	/// Modified only have getters.
	/// </summary>
	public static Task SetTypeAsync(this IItem o, string val)
		=> o.SetAsync("Type", val);
}

[DictionaryAttribute]
internal class SecretProperties
{
	private uint _version = 0;

	public uint Version
	{
		get
		{
			return _version;
		}

		set
		{
			_version = value;
		}
	}
}

internal static class SecretExtensions
{
	/// <summary>
	/// The remote name is the lowercase "version", unlike the capitalised names above. The lookup
	/// uses the exact string, so the case must match.
	/// </summary>
	public static Task<uint> GetVersionAsync(this ISecret o)
		=> o.GetAsync<uint>("version");
}
