/*
 * Drives the static Lizenzen state against licence rows that Login writes into the central
 * database. It checks counts, locks, the licence and user lists, refused dongle licences with
 * their messages, soft licences stored per key, and the Base64 and naming helpers. Every test
 * calls Login first, which reruns Lizenzen.Init on the cached user.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using CallaTia;
using CallaTia.Benutzerverwaltung;
using CalteTra;
using DatabaseLibrary;
using Xunit;

public class LicensingTests
{
	static User2 user;

	/// <summary>
	/// Licence rows of the central database, written before Lizenzen reads them once, and a logged-in user.
	/// </summary>
	static User2 Login()
	{
		if (user == null)
		{
			DB_Connection dbc = Db.Root("mandanten");
			dbc.nonquery("DELETE FROM lizenzen_v4");
			dbc.nonquery("DELETE FROM aktive_lizenzen_v4");
			dbc.nonquery("DELETE FROM seckeytable_v4");
			// The third values 2 and 3 of the two 17301514 rows add up to the WaWi count of 5
			// asserted later; 4 and 2 give the counts of WaWi_QMS and Kasse_POS.
			dbc.nonquery("INSERT INTO lizenzen_v4 VALUES (17301514,10,2,'WaWi'),(17301514,11,3,'WaWi'),(17003826,30002,4,'WaWi QMS'),(67634162,1010,2,'Kasse')");
			// Three active WaWi users in tenant m1, of which carl's dateAlive lies an hour back.
			dbc.nonquery("INSERT INTO aktive_lizenzen_v4 (LizenzCode,Programm,UID,aUser,UserID,aMandant,dateAktiviert,dateAlive) VALUES " +
				"(17301514,10,'A','anna',1,'m1',NOW(),NOW()),(17301514,11,'B','bert',2,'m1',NOW(),NOW()),(17301514,10,'C','carl',3,'m1',NOW(),NOW() - INTERVAL 1 HOUR)");
			user = new User2(dbc, "anna", 1, 7, DateTime.Now, null);
		}
		Assert.True(Lizenzen.Init(user));
		return user;
	}

	[Fact]
	public void Licences_CountsLocksAndLists()
	{
		Login();
		// Update_Management is expected to count 1 even though no row names it, while PPS, with no
		// row, counts 0.
		Assert.Equal(5, Lizenzen.GetLicenseCount(LizenzTyp.WaWi));
		Assert.Equal(4, Lizenzen.GetLicenseCount(LizenzTyp.WaWi_QMS));
		Assert.Equal(0, Lizenzen.GetLicenseCount(LizenzTyp.PPS));
		Assert.Equal(1, Lizenzen.GetLicenseCount(LizenzTyp.Update_Management));

		Assert.False(Lizenzen.GetLicenseLock(67634162));
		Lizenzen.SetLicenseLock(67634162, true);
		Assert.True(Lizenzen.GetLicenseLock(67634162));
		// A locked code drops out of the count, and a code never written, like 12345, reads as
		// locked.
		Assert.Equal(0, Lizenzen.GetLicenseCount(LizenzTyp.Kasse_POS));
		Lizenzen.SetLicenseLock(67634162, false);
		Assert.Equal(2, Lizenzen.GetLicenseCount(LizenzTyp.Kasse_POS));
		Assert.True(Lizenzen.GetLicenseLock(12345));

		IList list = Lizenzen.GetLicenseList();
		// One entry per licence code; the test expects 17003826 first and 17301514 second.
		Assert.Equal(3, list.Count);
		ArrayList wawi = (ArrayList)list[0];
		Assert.Equal(17003826, Convert.ToInt32(wawi[0]));
		wawi = (ArrayList)list[1];
		Assert.Equal(5, Convert.ToInt32(wawi[2]));
		// The row of 'carl' is older than ten minutes and no longer counts.
		Assert.Equal(2, Convert.ToInt32(wawi[3]));
		Assert.Equal(2, Lizenzen.GetUserList(LizenzTyp.WaWi, "m1").Count);
		Assert.Equal(0, Lizenzen.GetUserList(LizenzTyp.WaWi, "m2").Count);
	}

	[Fact]
	public void DongleLicence_IsRefusedWithMessage_UpdateManagementOpens()
	{
		Login();
		string shown = null;
		// Captures the formatted message instead of translating it; it is reset in finally because
		// the delegate is static and shared by all tests.
		Sprachtools.translateParamDelegate = (key, v) => shown = string.Format(key, v);
		try
		{
			Assert.Null(Lizenzen.OpenLicense(LizenzTyp.WaWi));
			Assert.Equal(LizenzStatus.HP_Error, Lizenzen.HASP_LicenseStatus);
			Assert.Equal("HP", LicenseStatusHelper.GetStatusCode(Lizenzen.HASP_LicenseStatus));
			// Answer returns how many distinct modal windows appeared, here the one message box.
			Assert.Equal(1, Dialogs.Answer(() => new LicenseException(LizenzTyp.WaWi, "HP"), f => DialogResult.OK));
			Assert.StartsWith("Es konnte keine freie Lizenz für das Hauptpaket Warenwirtschaft", shown);
			Assert.Equal(1, Dialogs.Answer(() => Lizenzen.KeineLizenz_MsgBox(LizenzTyp.PPS, null), f => DialogResult.OK));
			Assert.StartsWith("Sie haben keine Lizenz für das Hauptpaket Produktion", shown);
		}
		finally
		{
			Sprachtools.translateParamDelegate = null;
		}

		// Unlike WaWi, this type is expected to open while the dongle refuses.
		Lizenz l = Lizenzen.OpenLicense(LizenzTyp.Update_Management);
		Assert.NotNull(l);
		Assert.True(l.bValid);
		Assert.Equal(LizenzTyp.Update_Management, l.Typ);
	}

	[Fact]
	public void Init_WithoutUser_AnswersNo()
	{
		Login();
		try
		{
			// Without a user every query answers with null, a lock or InitError; the finally block
			// logs in again so later tests find a loaded state.
			Assert.False(Lizenzen.Init(null));
			Assert.Null(Lizenzen.GetLicenseList());
			Assert.Null(Lizenzen.GetUserList(LizenzTyp.WaWi));
			Assert.True(Lizenzen.GetLicenseLock(17301514));
			Assert.Null(Lizenzen.OpenLicense(LizenzTyp.WaWi_QMS));
			Assert.Equal(LizenzStatus.InitError, Lizenzen.HASP_LicenseStatus);
		}
		finally
		{
			Login();
		}
	}

	[Fact]
	public void SoftLicence_InsertReadUpdateDelete()
	{
		DB_Connection dbc = Login().Datenbankverbindung;
		SoftLizenz sl = new SoftLizenz("K-1", 7, "Zusatz");
		// No dongle licence is open, so the soft licence is not valid.
		Assert.Equal(SoftLizenzStatus.Ungültig, sl.LizenzStatus);

		Assert.True(sl.InsertSoftLicense(dbc, "K-1", 7, "Zusatz", DateTime.MaxValue, new byte[] { 1, 2 }));
		Assert.Equal(DateTime.MaxValue, sl.GetValidTo(dbc, "K-1", 7).Value);
		// The first insert succeeded; a second one with the same key and number is refused.
		Assert.False(sl.InsertSoftLicense(dbc, "K-1", 7, "Zusatz", DateTime.MaxValue, null));

		DateTime until = new DateTime(2030, 5, 1, 12, 0, 0);
		Assert.True(sl.UpdateSoftLicense(dbc, "K-1", 7, "Zusatz", until, null));
		Assert.Equal(until, sl.ValidTo);
		// Read with a null connection, the updated date is still expected back.
		Assert.Equal(until, sl.GetValidTo(null, "K-1", 7).Value);
		Assert.Null(sl.GetValidTo(dbc, "K-1", 8));

		Assert.True(sl.DeleteSoftLicense(dbc));
		Assert.Null(sl.GetValidTo(dbc, "K-1", 7));
		Assert.Throws<ArgumentNullException>(() => new SoftLizenz("", 1, "x"));
	}

	[Fact]
	public void B64Strings_RoundTripAndRefuseOldOnes()
	{
		// The encoded form must contain neither '+' nor '/', and decoding with 60 gives the
		// original back; -1, or text that is not a code, decodes to an empty string.
		string code = Lizenzen.EncodeB64String("Mandant/Key+1");
		Assert.DoesNotContain("+", code);
		Assert.DoesNotContain("/", code);
		Assert.Equal("Mandant/Key+1", Lizenzen.DecodeB64String(code, 60));
		Assert.Equal("ab", Lizenzen.DecodeB64String(Lizenzen.EncodeB64String("ab"), 60));
		Assert.Equal("", Lizenzen.DecodeB64String(code, -1));
		Assert.Equal("", Lizenzen.DecodeB64String("kaputt", 60));
	}

	[Fact]
	public void NamesStatusCodesAndTranslationFallbacks()
	{
		// OK has no status code, while UnknownError maps to 'UK' and HP_Error to 'HP'.
		Assert.Equal("", LicenseStatusHelper.GetStatusCode(LizenzStatus.OK));
		Assert.Equal("UK", LicenseStatusHelper.GetStatusCode(LizenzStatus.UnknownError));
		Assert.True(MultiLicense.Check(LizenzTyp.Terminal));
		Assert.False(MultiLicense.Check(LizenzTyp.WaWi));
		// The expected names follow no single rule for underscores: one becomes a hyphen, one a
		// space, another stays.
		Assert.Equal("Tobit-Schnittstelle", LicenseType.ToString(LizenzTyp.Tobit_Schnittstelle));
		Assert.Equal("WaWi_E-Rechnung", LicenseType.ToString(LizenzTyp.WaWi_E_Rechnung));
		Assert.Equal("WaWi_GAEB Belegmanagement", LicenseType.ToString(LizenzTyp.WaWi_GAEB_Belegmanagement));
		Assert.Equal("WaWi / QMS", Lizenzen.GetFriendlyName(LizenzTyp.WaWi_QMS));
		Assert.Equal("PPS / Kapazitätsplanung", Lizenzen.GetFriendlyName((int)LizenzTyp.PPS_KpzPlanung));
		Assert.Equal("Zusatzmodul Kasse / POS", Lizenzen.Lizenzbezeichnung_übersetzen(LizenzTyp.Kasse_POS));

		// A placeholder without a matching argument is left as written instead of throwing.
		Assert.Equal("a {1}", Sprachtools.Translate("a {1}", "x"));
		Assert.Equal("a x", Sprachtools.Translate("a {0}", "x"));
		// A failing translator falls back to the key itself; the delegate is static, so finally
		// clears it.
		Sprachtools.translateDelegate = k => { throw new InvalidOperationException(); };
		try
		{
			Assert.Equal("Schlüssel", Sprachtools.Translate("Schlüssel"));
		}
		finally
		{
			Sprachtools.translateDelegate = null;
		}
		Assert.Equal("v", Sprachtools.TranslateVar("v"));
	}
}
