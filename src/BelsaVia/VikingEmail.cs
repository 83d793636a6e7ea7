/*
 * Exposes contact options as properties and checks phone numbers. Each VikingEmailCLass getter
 * calls Regkey.getKeyLU with a value name, a second value and the shared "Common\\EmailOptions"
 * path, then casts the result to string; setters write through Regkey.setKeyLU under the same
 * path. Branch forwards to CYNOTORBranch.Branch, and VikingEmail holds one shared options
 * instance.
 */
using System;
using System.Text.RegularExpressions;

namespace BelsaVia;

public class VikingEmailCLass
{
	private const string key = "Common\\EmailOptions";
	public static string Branch { get { return CYNOTORBranch.Branch; } set { CYNOTORBranch.Branch = value; } }
	/// <summary>
	/// The second argument is the matching rdgResponse field for name, email and company, and ""
	/// for phone and customer; a non-string result would make the cast throw.
	/// </summary>
	public string FirstName { get { return (string)Regkey.getKeyLU("firstName", Network.RDG.rdgResponse.firstName, key); } set { Regkey.setKeyLU("firstName", value, key); } }
	public string LastName { get { return (string)Regkey.getKeyLU("lastName", Network.RDG.rdgResponse.lastName, key); } set { Regkey.setKeyLU("lastName", value, key); } }
	public string Email { get { return (string)Regkey.getKeyLU("email", Network.RDG.rdgResponse.email, key); } set { Regkey.setKeyLU("email", value, key); } }
	public string Company { get { return (string)Regkey.getKeyLU("company", Network.RDG.rdgResponse.company, key); } set { Regkey.setKeyLU("company", value, key); } }
	public string Phone { get { return (string)Regkey.getKeyLU("phoneNumber", "", key); } set { Regkey.setKeyLU("phoneNumber", value, key); } }
	public string Customer { get { return (string)Regkey.getKeyLU("customer", "", key); } set { Regkey.setKeyLU("customer", value, key); } }
}

public class VikingEmail
{
	public static VikingEmailCLass Options = new VikingEmailCLass();

	private static readonly Regex PhoneRegex = new Regex(@"^(\+?\d{1,2}\s?)?\(?\d{3}\)?[\s.\-]?\d{3}[\s.\-]?\d{4}$", RegexOptions.Compiled);

	public static bool IsValidPhone(string value)
	{
		// Blank or null input is false before the regex runs, and trimming lets surrounding spaces
		// pass. Example: "(555) 123-4567" and "+1 555.123.4567" match; "555-1234" fails with too
		// few digits.
		if (string.IsNullOrWhiteSpace(value)) return false;
		return PhoneRegex.IsMatch(value.Trim());
	}
}
