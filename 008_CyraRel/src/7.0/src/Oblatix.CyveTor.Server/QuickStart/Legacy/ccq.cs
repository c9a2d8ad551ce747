/*
 * Holds a named key configuration with an RSA provider and two lazily produced byte arrays, and
 * converts it to and from XML. Changing the name or key length discards both cached arrays, and a
 * name change also swaps in a new provider from ccw.zfz. The afip and afiq getters fill the arrays
 * again on demand through ccr.zel. Writing reads those getters, so serialising can trigger that
 * generation, while reading assigns fields directly and bypasses the setters.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
namespace CyraRel;

internal class ccq
{
	private string identifier;

	private string name;

	private int keyLength;

	private bool flag;

	private ccz kind;

	private bool alternateMode;

	private RSACryptoServiceProvider rsa;

	/// <summary>
	/// Null means not yet produced. It is cleared whenever the name or key length actually changes.
	/// </summary>
	private byte[] firstKeyData;

	private byte[] secondKeyData;

	public string afih
	{
		get
		{
			return identifier;
		}
		set
		{
			identifier = value;
		}
	}

	public string afii
	{
		get
		{
			return name;
		}
		set
		{
			// Only a real change resets state, so assigning the same name keeps the current
			// provider and cached data.
			if (value != name)
			{
				name = value;
				rsa = ccw.zfz();
				firstKeyData = null;
				secondKeyData = null;
			}
		}
	}

	public int afij
	{
		get
		{
			return keyLength;
		}
		set
		{
			// Both bounds are inclusive, and an out-of-range value leaves every field untouched.
			if (value < dai.afbv(7) || value > dai.afbv(8))
			{
				throw new ArgumentOutOfRangeException(daf.afbp(11125), daf.afbp(11105));
			}
			if (value != keyLength)
			{
				keyLength = value;
				firstKeyData = null;
				secondKeyData = null;
			}
		}
	}

	public ccz afik
	{
		get
		{
			return kind;
		}
		set
		{
			kind = value;
		}
	}

	public bool afil
	{
		get
		{
			return flag;
		}
		set
		{
			flag = value;
		}
	}

	public bool afim
	{
		get
		{
			return alternateMode;
		}
		set
		{
			alternateMode = value;
		}
	}

	public int afin
	{
		get
		{
			// Picks between two fixed values depending only on alternateMode.
			if (!alternateMode)
			{
				return dai.afbv(9);
			}
			return dai.afbv(10);
		}
	}

	internal RSACryptoServiceProvider afio => rsa;

	internal byte[] afip
	{
		get
		{
			// When the field is null, ccr.zel(this) is called and the getter then returns whatever
			// the field holds after that call.
			if (firstKeyData == null)
			{
				ccr.zel(this);
			}
			return firstKeyData;
		}
		set
		{
			firstKeyData = value;
		}
	}

	internal byte[] afiq
	{
		get
		{
			if (secondKeyData == null)
			{
				ccr.zel(this);
			}
			return secondKeyData;
		}
		set
		{
			secondKeyData = value;
		}
	}

	public virtual void __n1f773efd55f4a7c6092e8291(string xml)
	{
		// Parses the string as an XML fragment of the given node type, with DTDs prohibited and no
		// resolver for external references.
		XmlTextReader xmlReader = new XmlTextReader(xml, (XmlNodeType)dai.afbv(2), null);
		xmlReader.DtdProcessing = DtdProcessing.Prohibit;
		xmlReader.XmlResolver = null;
		__neac246d156cce3167223053c(xmlReader);
		xmlReader.Close();
	}

	public virtual string __nb29a9fc739a4e8993db3a3bd(bool option)
	{
		StringWriter stringWriter = new StringWriter();
		XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
		__n5bdd0438a969c7df72f0afe0(xmlTextWriter, option);
		xmlTextWriter.Close();
		string result = stringWriter.ToString();
		stringWriter.Close();
		return result;
	}

	public virtual void __neac246d156cce3167223053c(XmlReader reader)
	{
		// Consumes the wrapping start element. Each child must match a known name or the loop
		// throws, and the matching end element is read last.
		reader.ReadStartElement();
		while (reader.IsStartElement())
		{
			string name = reader.Name;
			if (name != null)
			{
				int length = name.Length;
				char c;
				// Dispatches first by name length relative to a base value, then by first
				// character, then by full string comparison; any mismatch breaks out to the throw
				// below.
				switch (length - dai.afbv(11))
				{
				case 0:
					c = name[dai.afbv(0)];
					if (c == dai.afbv(13))
					{
						if (!(name == daf.afbp(11080)))
						{
							break;
						}
						identifier = reader.ReadElementString();
						continue;
					}
					if (c == dai.afbv(14))
					{
						if (!(name == daf.afbp(11060)))
						{
							break;
						}
						ccw.zfs(rsa, reader, daf.afbp(11060));
						continue;
					}
					if (c == dai.afbv(12) && name == daf.afbp(11040))
					{
						// Parsed with the invariant culture and stored directly, so the range
						// check in the afij setter is not applied.
						keyLength = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
						continue;
					}
					break;
				case 4:
					c = name[dai.afbv(0)];
					if (c == dai.afbv(15))
					{
						if (!(name == daf.afbp(11036)))
						{
							break;
						}
						// Stored directly, so the data is kept as read and ccr.zel is not needed
						// for it later.
						firstKeyData = ccw.zfp(reader, daf.afbp(11036));
						continue;
					}
					if (c == dai.afbv(13) && name == daf.afbp(11052))
					{
						this.name = reader.ReadElementString();
						continue;
					}
					break;
				case 5:
					if (!(name == daf.afbp(11020)))
					{
						break;
					}
					secondKeyData = ccw.zfp(reader, daf.afbp(11020));
					continue;
				case 8:
					if (!(name == daf.afbp(11263)))
					{
						break;
					}
					flag = bool.Parse(reader.ReadElementString());
					continue;
				case 1:
					if (!(name == daf.afbp(11219)))
					{
						break;
					}
					kind = (ccz)Enum.Parse(typeof(ccz), reader.ReadElementString());
					continue;
				case 2:
					if (!(name == daf.afbp(11230)))
					{
						break;
					}
					alternateMode = bool.Parse(reader.ReadElementString());
					continue;
				}
			}
			// Reached for any unrecognised element name, including a known name that fails the
			// full comparison.
			throw new InvalidOperationException(string.Format(daf.afbp(11212), reader.Name));
		}
		reader.ReadEndElement();
	}

	public virtual void __n5bdd0438a969c7df72f0afe0(XmlWriter writer, bool option)
	{
		writer.WriteStartElement(daf.afbp(11163));
		writer.WriteElementString(daf.afbp(10868), afih);
		// With option false the name is omitted, and the same flag is passed on to ccw.zfr.
		if (option)
		{
			writer.WriteElementString(daf.afbp(10848), afii);
		}
		ccw.zfr(afio, writer, daf.afbp(10832), option);
		// Reading afip and afiq here may run ccr.zel to produce the data before it is
		// Base64-encoded.
		writer.WriteElementString(daf.afbp(10844), Convert.ToBase64String(afip));
		writer.WriteElementString(daf.afbp(10828), Convert.ToBase64String(afiq));
		writer.WriteElementString(daf.afbp(10815), afij.ToString(CultureInfo.InvariantCulture));
		// flag is written only when true and kind only when non-zero, so a missing element leaves
		// that field unchanged when read back.
		if (afil)
		{
			writer.WriteElementString(daf.afbp(10958), afil.ToString(CultureInfo.InvariantCulture));
		}
		if (afik != 0)
		{
			writer.WriteElementString(daf.afbp(11576), afik.ToString());
		}
		if (!afim)
		{
			writer.WriteElementString(daf.afbp(11563), afim.ToString(CultureInfo.InvariantCulture));
		}
		writer.WriteEndElement();
	}

	public ccq()
	{
		// The byte arrays stay null until first requested through afip or afiq.
		keyLength = 7;
		alternateMode = false;
		rsa = ccw.zfz();
	}
}
