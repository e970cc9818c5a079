using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Crypto;
using Xunit;

namespace QUANEVIK.Tests
{
	public class ConfigurationTests
	{
		public enum Mode
		{
			Leaf,
			Ultrapeer,
		}

		public class AuthSettings
		{
			public string LocalPass = "";
		}

		public class GuiSettings
		{
			public string UserName = "nobody";
			public int Port = 6346;
			public Mode Mode = Mode.Leaf;
			public byte[] Guid = new byte[] { 1, 2, 3 };
			public bool ShowSplash = true;
			public AuthSettings Auth = new AuthSettings();
		}

		const string SettingsXml =
			"<settings>" +
				"<tabcontrol>" +
					"<tabpage name=\"General\">" +
						"<var varname=\"gui.UserName\" />" +
						"<var varname=\"gui.Port\" />" +
						"<var varname=\"gui.Mode\" />" +
						"<var varname=\"gui.Guid\" />" +
						"<var varname=\"gui.ShowSplash\" AlwaysSave=\"true\" />" +
						"<var varname=\"gui.Auth.LocalPass\" crypto=\"true\" />" +
					"</tabpage>" +
				"</tabcontrol>" +
			"</settings>";

		/// <summary>
		/// 64-byte key and IV filled from SHA1 hashes, the sizes App.InitializeEncryption uses.
		/// </summary>
		static byte[] Material(string seed)
		{
			byte[] b = new byte[512 / 8];
			new SHA1Managed().ComputeHash(Encoding.ASCII.GetBytes(seed)).CopyTo(b, 0);
			return b;
		}

		static Configuration CreateConfiguration(string fileName, GuiSettings gui)
		{
			Hashtable ht = new Hashtable();
			ht.Add("gui", gui);
			Configuration c = new Configuration(fileName, SettingsXml, ht, false);
			c.Key = Material("key");
			c.IV = Material("iv");
			return c;
		}

		[Fact]
		public void ConfigurationSavesCryptoSettingEncryptedAndLoadsItBack()
		{
			string fileName = Path.GetTempFileName();
			try
			{
				GuiSettings gui = new GuiSettings();
				Configuration c = CreateConfiguration(fileName, gui);
				gui.Auth.LocalPass = "open sesame";
				gui.Port = 1234;
				gui.Mode = Mode.Ultrapeer;
				gui.Guid = new byte[] { 0xde, 0xad, 0xbe, 0xef };
				c.Save(null);

				XmlDocument d = new XmlDocument();
				d.Load(fileName);
				Hashtable saved = new Hashtable();
				foreach (XmlElement e in d.DocumentElement.SelectNodes("var"))
				{
					saved[e.GetAttribute("varname")] = e.InnerText;
				}
				// Changed and AlwaysSave settings are written; the untouched UserName is not.
				Assert.False(saved.ContainsKey("gui.UserName"));
				Assert.True(saved.ContainsKey("gui.ShowSplash"));
				Assert.Equal("1234", saved["gui.Port"]);
				Assert.Equal("Ultrapeer", saved["gui.Mode"]);
				string secret = (string) saved["gui.Auth.LocalPass"];
				Assert.False(string.IsNullOrEmpty(secret));
				Assert.DoesNotContain("open sesame", File.ReadAllText(fileName));
				Assert.NotEqual("open sesame", Encoding.ASCII.GetString(Convert.FromBase64String(secret)));

				GuiSettings fresh = new GuiSettings();
				fresh.ShowSplash = false;
				CreateConfiguration(fileName, fresh).Load(null);
				Assert.Equal("open sesame", fresh.Auth.LocalPass);
				Assert.Equal(1234, fresh.Port);
				Assert.Equal(Mode.Ultrapeer, fresh.Mode);
				Assert.Equal(new byte[] { 0xde, 0xad, 0xbe, 0xef }, fresh.Guid);
				Assert.True(fresh.ShowSplash);
				Assert.Equal("nobody", fresh.UserName);
			}
			finally
			{
				File.Delete(fileName);
			}
		}

		static DataTable ReadAuthentication(CryptoInfo ci, string fileName)
		{
			using (Stream fileIn = File.OpenRead(fileName))
			{
				DataSet ds = new DataSet();
				ds.ReadXml(DataEnvelope.Decrypt(ci, fileIn));
				return ds.Tables["Authentication"];
			}
		}

		[Fact]
		public void DataEnvelopeStreamRoundTripsPasswordDatabase()
		{
			DataTable dt = new DataTable("Authentication");
			dt.Columns.Add("Location", typeof(string));
			dt.Columns.Add("Username", typeof(string));
			dt.Columns.Add("Password", typeof(string));
			dt.Rows.Add(new object[] { "http://127.0.0.1/", "alice", "hunter2" });
			DataSet ds = new DataSet();
			ds.Tables.Add(dt);
			MemoryStream plain = new MemoryStream();
			ds.WriteXml(plain);

			CryptoInfo ci = new CryptoInfo((string) null, Material("key"), Material("iv"));
			string file1 = Path.GetTempFileName();
			string file2 = Path.GetTempFileName();
			try
			{
				foreach (string f in new string[] { file1, file2 })
				{
					plain.Position = 0;
					using (Stream fileOut = File.Create(f))
					{
						DataEnvelope.Encrypt(ci, plain, fileOut, 16);
					}
				}
				byte[] enc1 = File.ReadAllBytes(file1);
				Assert.DoesNotContain("hunter2", Encoding.ASCII.GetString(enc1));
				// The salt makes two encryptions of the same data differ.
				Assert.NotEqual(enc1, File.ReadAllBytes(file2));

				foreach (string f in new string[] { file1, file2 })
				{
					DataRow row = ReadAuthentication(ci, f).Rows[0];
					Assert.Equal("alice", row["Username"]);
					Assert.Equal("hunter2", row["Password"]);
				}

				CryptoInfo other = new CryptoInfo((string) null, Material("other key"), Material("iv"));
				string wrong;
				try
				{
					using (Stream fileIn = File.OpenRead(file1))
					{
						wrong = Encoding.ASCII.GetString(((MemoryStream) DataEnvelope.Decrypt(other, fileIn)).ToArray());
					}
				}
				catch (CryptographicException)
				{
					wrong = null;
				}
				Assert.NotEqual(Encoding.ASCII.GetString(plain.ToArray()), wrong);
			}
			finally
			{
				File.Delete(file1);
				File.Delete(file2);
			}
		}
	}
}
