using System;

namespace System.Runtime.CompilerServices {
	/// <summary>
	/// This attribute inhibts source dumping in Ildasm.
	/// </summary>
	public sealed class SuppressIldasmAttribute : System.Attribute {
	}
}
