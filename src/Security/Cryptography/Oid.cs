/*
 * Declares a flags enum of registration options, with None as the empty set, and a numbered list
 * of OID groups in which zero stands for all groups.
 */
using System;

using System.Security.Cryptography.X509Certificates;

using System.Security.Cryptography.Xml;
using System.Security.Cryptography;

namespace Security.Cryptography {
	[Flags]
	public enum OidRegistrationOptions
	{
		None = 0,
		InstallBeforeDefaultEntries = 1,
	}

	public enum OidGroup
	{
		AllGroups = 0,
		HashAlgorithm = 1,
		EncryptionAlgorithm = 2,
		PublicKeyAlgorithm = 3,
		SignatureAlgorithm = 4,
		Attribute = 5,
		ExtensionOrAttribute = 6,
		EnhancedKeyUsage = 7,
		Policy = 8,
		Template = 9,
		KeyDerivationFunction = 10,
	}
}
