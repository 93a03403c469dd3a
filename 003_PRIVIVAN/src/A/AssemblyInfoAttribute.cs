/*
 * Defines an attribute class whose only constructor takes one string argument.
 */
namespace A
{
	class AssemblyInfoAttribute : System.Attribute
	{
		public AssemblyInfoAttribute(string str)
		{}
	}
}
