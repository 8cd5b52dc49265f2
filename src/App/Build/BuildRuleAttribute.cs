using System;

namespace App.Build
{
	/// <summary>
	/// This attribute defines how a type, type member or assembly is processed at build time.
	/// When applied to an assembly, it applies to all the types within the assembly, unless a type has a type-level 
	/// attribute of this type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate, Inherited=false, AllowMultiple=true)]
	public sealed class BuildRuleAttribute : System.Attribute
	{ 
		/// <summary>
		/// The default feature text is read from the string table when each attribute instance is
		/// created.
		/// </summary>
		private string m_feature = Strings.StringTable.Get(30180);
		/// <summary>
		/// All flags default to true, so a bare attribute excludes the target, strips it and covers
		/// its members.
		/// </summary>
		private bool m_exclude = true;
		private bool m_strip   = true;
		private bool m_applyToMembers = true;

		/// <summary>
		/// Specifies that the target is excluded from processing.
		/// </summary>
		public bool Exclude
		{
			get{return m_exclude;}
			set{m_exclude = value;}
		}

		/// <summary>
		/// Identifies the feature for which to apply the attribute.
		/// </summary>
		public string Feature
		{
			get{return m_feature;}
			set{m_feature = value;}
		}

		/// <summary>
		/// Specifies that the code element should be removed after processing.
		/// </summary>
		public bool StripAfterObfuscation
		{
			get{return m_strip;}
			set{m_strip = value;}
		}

		/// <summary>
		/// This defaults to true, so the rule also reaches the members of the target unless it is
		/// set to false.
		/// </summary>
		public bool ApplyToMembers
		{
			get{return m_applyToMembers;}
			set{m_applyToMembers = value;}
		}
	}
}
