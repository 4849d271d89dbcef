using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DalsaLin.Direct;

/// <summary>An identifier derived from a machine fact, so it stays stable without releasing that fact.</summary>
public static class InstallationId
{
	/// <summary>
	/// A lowercase dashed GUID hashed from the product and the machine fact, or null when there
	/// is no fact. It is marked as version 4 with the standard variant, so it has the same shape
	/// as a random install.
	/// </summary>
	public static string? From(string product, string? machine)
	{
		// Trimming and lowercasing make the same machine fact give the same identifier whatever
		// its case or padding.
		machine = machine?.Trim().ToLowerInvariant();
		if (string.IsNullOrEmpty(machine))
			return null;

		// The product is hashed in, so one machine gets a different identifier for each product.
		byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(
			"belsarel.com installation\n" + product + "\n" + machine));
		// Sixteen of the 32 hash bytes, the size of a GUID.
		byte[] bytes = hash[0..16];
		// Version bits.
		bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40);
		// Variant bits.
		bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
		string hex = Convert.ToHexStringLower(bytes);
		return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
	}

	/// <summary>
	/// The machine's Windows MachineGuid, or null when not on Windows or when it cannot be read.
	/// </summary>
	public static string? MachineId()
	{
		if (!OperatingSystem.IsWindows())
			return null;

		// The 64-bit view reads the real value from a 32-bit process too. Any failure reads as no
		// fact.
		try
		{
			using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using RegistryKey? cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
			return cryptography?.GetValue("MachineGuid") as string;
		}
		catch (Exception)
		{
			return null;
		}
	}
}
