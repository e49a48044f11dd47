/*
 * Fluent builders that record, for an XML element or attribute, how older document versions
 * differed: a default value, earlier names keyed by version, type changes per version and whether
 * it repeats. Each public wrapper holds an internal configuration object from the Nodes namespace,
 * mutates it and returns itself, so calls chain. Subclasses redeclare the inherited methods with
 * new, so a chain started on ElementConfiguration or AttributeConfiguration keeps that type; each
 * redeclaration calls the base method and returns this.
 */
using System;
using InfoPathHelpers.VersionUpgrade.Configuration.Nodes;

namespace InfoPathHelpers.VersionUpgrade.Configuration
{
	public class NodeConfiguration
	{
		/// <summary>
		/// The underlying record. Every wrapper built on the same record writes into one object, so
		/// changes made through any of them show in all.
		/// </summary>
		private readonly InfoPathHelpers.VersionUpgrade.Configuration.Nodes.NodeConfiguration _Configuration;

		internal NodeConfiguration(InfoPathHelpers.VersionUpgrade.Configuration.Nodes.NodeConfiguration configuration)
		{ this._Configuration = configuration; }

		internal InfoPathHelpers.VersionUpgrade.Configuration.Nodes.NodeConfiguration Configuration
		{ get { return this._Configuration; } }

		/// <summary>
		/// The value is stored as text through ToString, so 5 becomes "5". A null value throws
		/// NullReferenceException.
		/// </summary>
		public NodeConfiguration DefaultValue(object value)
		{
			this._Configuration.DefaultValue = value.ToString();
			return this;
		}

		/// <summary>
		/// The string is parsed with new Version, so "1.2" gives major 1 and minor 2. A badly
		/// formed string makes the Version constructor throw.
		/// </summary>
		public NodeConfiguration RenameFrom(string previousName, string version)
		{ return this.RenameFrom(previousName, new Version(version)); }

		public NodeConfiguration RenameFrom(string previousName, Version version)
		{
			this._Configuration.PreviousNames.Add(version, previousName);
			return this;
		}

		public NodeConfiguration ChangeType<TOriginal, TNew>(string version)
		{ return this.ChangeType<TOriginal, TNew>(new Version(version)); }

		/// <summary>
		/// At most one type change per version. A second call with the same version throws
		/// InvalidOperationException and keeps the first entry.
		/// </summary>
		public NodeConfiguration ChangeType<TOriginal, TNew>(Version version)
		{
			if (!this._Configuration.TypeChanges.ContainsKey(version))
				this._Configuration.TypeChanges.Add(version, new TypeChange() { OriginalType = typeof(TOriginal), NewType = typeof(TNew), });
			else
				throw new InvalidOperationException("Type cannot be changed more than once per version.");

			return this;
		}
	}

	public class ComplexNodeConfiguration : NodeConfiguration
	{
		internal ComplexNodeConfiguration(InfoPathHelpers.VersionUpgrade.Configuration.Nodes.ComplexNodeConfiguration configuration)
			: base(configuration)
		{ }

		public ComplexNodeConfiguration IsRepeating()
		{
			this.Configuration.IsRepeating = true;
			return this;
		}

		/// <summary>
		/// Reuses the attribute record with this local name, or creates and registers one on first
		/// use. Repeated calls with the same name therefore edit one shared record.
		/// </summary>
		public AttributeConfiguration Attribute(string localName)
		{
			InfoPathHelpers.VersionUpgrade.Configuration.Nodes.AttributeConfiguration attribute;
			if (!this.Configuration.AttributeConfigurations.TryGetValue(localName, out attribute))
				this.Configuration.AttributeConfigurations.Add(localName, attribute = new InfoPathHelpers.VersionUpgrade.Configuration.Nodes.AttributeConfiguration() { LocalName = localName, });

			return new AttributeConfiguration(attribute);
		}

		/// <summary>
		/// Adds prebuilt attribute records keyed by local name. A duplicate name throws
		/// ArgumentException, but attributes earlier in the array have already been added by then.
		/// </summary>
		public ComplexNodeConfiguration Attributes(AttributeConfiguration[] attributes)
		{
			foreach (var attribute in attributes)
			{
				if (!this.Configuration.AttributeConfigurations.ContainsKey(attribute.Configuration.LocalName))
					this.Configuration.AttributeConfigurations.Add(attribute.Configuration.LocalName, attribute.Configuration);
				else
					throw new ArgumentException("One or more attributes with the same LocalName already exists in the configuration, more than one element with the same name is not allowed.", "elements");
			}

			return this;
		}

		/// <summary>
		/// Narrows the base Configuration by a cast, which holds because the only constructor takes
		/// the complex node type.
		/// </summary>
		internal new InfoPathHelpers.VersionUpgrade.Configuration.Nodes.ComplexNodeConfiguration Configuration
		{ get { return (InfoPathHelpers.VersionUpgrade.Configuration.Nodes.ComplexNodeConfiguration)base.Configuration; } }
	}

	public class AttributeConfiguration : NodeConfiguration
	{
		public AttributeConfiguration(string localName)
			: base(new InfoPathHelpers.VersionUpgrade.Configuration.Nodes.AttributeConfiguration() { LocalName = localName })
		{ }

		internal AttributeConfiguration(InfoPathHelpers.VersionUpgrade.Configuration.Nodes.AttributeConfiguration configuration)
			: base(configuration)
		{ }

		public new AttributeConfiguration DefaultValue(object value)
		{
			base.DefaultValue(value);
			return this;
		}

		public new AttributeConfiguration RenameFrom(string previousName, string version)
		{
			base.RenameFrom(previousName, new Version(version));
			return this;
		}

		public new AttributeConfiguration RenameFrom(string previousName, Version version)
		{
			base.RenameFrom(previousName, version);
			return this;
		}

		public new AttributeConfiguration ChangeType<TOriginal, TNew>(string version)
		{
			base.ChangeType<TOriginal, TNew>(new Version(version));
			return this;
		}

		public new AttributeConfiguration ChangeType<TOriginal, TNew>(Version version)
		{
			base.ChangeType<TOriginal, TNew>(version);
			return this;
		}

		internal new InfoPathHelpers.VersionUpgrade.Configuration.Nodes.AttributeConfiguration Configuration
		{ get { return (InfoPathHelpers.VersionUpgrade.Configuration.Nodes.AttributeConfiguration)base.Configuration; } }
	}

	public class ElementConfiguration : ComplexNodeConfiguration
	{
		public ElementConfiguration(string localName)
			: base(new InfoPathHelpers.VersionUpgrade.Configuration.Nodes.ElementConfiguration() { LocalName = localName, })
		{ }

		public new ElementConfiguration IsRepeating()
		{
			base.IsRepeating();
			return this;
		}

		public new ElementConfiguration DefaultValue(object value)
		{
			base.DefaultValue(value);
			return this;
		}

		public new ElementConfiguration RenameFrom(string previousName, string version)
		{
			base.RenameFrom(previousName, new Version(version));
			return this;
		}

		public new ElementConfiguration RenameFrom(string previousName, Version version)
		{
			base.RenameFrom(previousName, version);
			return this;
		}

		public new ElementConfiguration ChangeType<TOriginal, TNew>(string version)
		{
			base.ChangeType<TOriginal, TNew>(new Version(version));
			return this;
		}

		public new ElementConfiguration ChangeType<TOriginal, TNew>(Version version)
		{
			base.ChangeType<TOriginal, TNew>(version);
			return this;
		}

		/// <summary>
		/// params lets callers list attributes inline; duplicate names throw just as in the base
		/// Attributes.
		/// </summary>
		public new ElementConfiguration Attributes(params AttributeConfiguration[] attributes)
		{
			base.Attributes(attributes);
			return this;
		}

		internal ElementConfiguration(InfoPathHelpers.VersionUpgrade.Configuration.Nodes.ElementConfiguration configuration)
			: base(configuration)
		{ }
	}

}
