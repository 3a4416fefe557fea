/*
 * Exercises CLunchConfiguration's settings file. The static ProfileName property picks the name
 * that ConfigFileName returns. Serialize writes the passwords to XML encrypted while the object in
 * memory keeps them plain. Deserialize decrypts them again and fills in defaults when it reads a
 * file from an older version. Each test that touches files uses its own GUID-named folder under
 * the temp directory, so tests do not share a file.
 */
using System;
using System.IO;
using Xunit;

namespace MenuOrderAdmin.Tests
{
	public class ConfigurationTests
	{
		/// <summary>
		/// Only builds the path and creates no folder. The serialize test leaves creating the
		/// folder to Serialize, while the older-file test creates it itself before writing.
		/// </summary>
		private static string TempFile()
		{
			return Path.Combine(Path.GetTempPath(), "MenuOrderAdmin.Tests", Guid.NewGuid().ToString("N"), "Config.xml");
		}

		[Fact]
		public void ProfileNameSelectsTheSettingsFile()
		{
			// ProfileName is static, so the finally block resets it to null even when an assertion
			// fails. Later tests then see the default file name.
			try
			{
				CLunchConfiguration.ProfileName = "Test";
				Assert.EndsWith("Config.Test.xml", CLunchConfiguration.ConfigFileName);
				CLunchConfiguration.ProfileName = null;
				Assert.EndsWith("MenuOrder\\Config.xml", CLunchConfiguration.ConfigFileName);
			}
			finally
			{
				CLunchConfiguration.ProfileName = null;
			}
		}

		[Fact]
		public void SerializeEncryptsThePasswordsAndDeserializeGivesThemBack()
		{
			string file = TempFile();
			CLunchConfiguration config = new CLunchConfiguration();
			config.DBPass = "DbGeheim";
			config.WebServicePassword = "WsGeheim";
			config.MailRecipients = "kantine@example.com";
			config.MailDayOffset = -1;

			CLunchConfiguration.Serialize(file, config);

			string text = File.ReadAllText(file);
			Assert.DoesNotContain("DbGeheim", text);
			Assert.DoesNotContain("WsGeheim", text);
			// The expected element is built with the same EncryptString call and key, so the
			// stored text must be exactly that ciphertext and not merely differ from the plain
			// password.
			Assert.Contains("<DBPass>" + Encryption.EncryptString("DbGeheim", "CONFIG_KEY_PLACEHOLDER") + "</DBPass>", text);
			// Serialize must leave the caller's object holding the plain passwords, not the
			// encrypted ones.
			Assert.Equal("DbGeheim", config.DBPass);
			Assert.Equal("WsGeheim", config.WebServicePassword);

			CLunchConfiguration read = CLunchConfiguration.Deserialize(file);
			Assert.Equal("DbGeheim", read.DBPass);
			Assert.Equal("WsGeheim", read.WebServicePassword);
			Assert.Equal("kantine@example.com", read.MailRecipients);
			Assert.Equal(-1, read.MailDayOffset);
			// MailSubject is never set here, so this checks that its default survives the round
			// trip.
			Assert.Equal(config.MailSubject, read.MailSubject);
		}

		[Fact]
		public void DeserializeLoadsAnOlderFile()
		{
			string file = TempFile();
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			// ältere Version: Passwort im Klartext, keine UserId, leerer Update-Kanal
			File.WriteAllText(file,
				"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
				"<CLunchConfiguration><DBServerName>sql01</DBServerName><DBPass>geheim</DBPass>" +
				"<WebServicePassword>Kantine2010</WebServicePassword><UpdateChannel /></CLunchConfiguration>");

			// The older file has plain-text passwords, no UserId and an empty UpdateChannel.
			// Deserialize keeps the plain passwords readable, generates a non-empty UserId and
			// replaces the empty channel with a default.
			CLunchConfiguration read = CLunchConfiguration.Deserialize(file);

			Assert.Equal("sql01", read.DBServerName);
			Assert.Equal("geheim", read.DBPass);
			Assert.Equal("Kantine2010", read.WebServicePassword);
			Assert.False(string.IsNullOrEmpty(read.UserId));
			Assert.Equal("MenuOrderAdmin", read.UpdateChannel);
		}
	}
}
