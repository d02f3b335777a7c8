/*
 * Represents one software license row in mandanten.seckeytable_v4, identified by Key1 and Key2,
 * and tracks its status and expiry. The constructor builds FeatureKey and asks
 * Lizenzen.CheckExtendedFeature with id -3 for the initial status, then reads the expiry from
 * Lizenzen.helperSoftLizenz_ValidTo. The Insert, Update and Delete methods write the table and
 * turn any exception into false. RefreshLicense rechecks the license with id -2.
 */
using System;
using System.Diagnostics;
using DatabaseLibrary;
namespace CallaTia
{
	public sealed class SoftLizenz
	{
		public readonly string Key1 = "";
		public readonly int Key2;
		public readonly string FeatureKey;
		public readonly string Name = "";
		private DateTime validTo = DateTime.MinValue;
		private SoftLizenzStatus lizenzStatus;
		public bool CheckExtendedFeature(int FeatureID)
		{
			bool flag = Lizenzen.CheckExtendedFeature(FeatureID, this.FeatureKey, null);
			// Only ids -2 and -3 change the status. Success gives BlockiertVorBenutzungsstart for
			// -2 and Gültig for -3, and failure gives Ungültig. For any other id the Lizenzen call
			// still runs, but the method returns false and the status is left unchanged.
			if (FeatureID == -2)
			{
				this.lizenzStatus = (flag ? SoftLizenzStatus.BlockiertVorBenutzungsstart : SoftLizenzStatus.Ungültig);
			}
			else if (FeatureID == -3)
			{
				this.lizenzStatus = (flag ? SoftLizenzStatus.Gültig : SoftLizenzStatus.Ungültig);
			}
			else
			{
				flag = false;
			}
			return flag;
		}
		public SoftLizenz(string Key1, int Key2, string Name)
		{
			if (string.IsNullOrEmpty(Key1))
			{
				throw new ArgumentNullException();
			}
			this.Key1 = Key1;
			this.Key2 = Key2;
			// Example: Key1 "A", Key2 7 and Name "X" give "DB;A;7;X". A null Name gives "DB;A;7;".
			this.FeatureKey = "DB;" + Key1 + ';' + Key2.ToString() + ';' + Name;
			this.validTo = this.ValidTo;
			this.Name = Name;
			// FeatureKey always starts with "DB;", so it is never empty and the -3 check always
			// runs.
			this.lizenzStatus = (string.IsNullOrEmpty(this.FeatureKey) ? SoftLizenzStatus.Ungültig : (Lizenzen.CheckExtendedFeature(-3, this.FeatureKey) ? SoftLizenzStatus.Gültig : SoftLizenzStatus.Ungültig));
			// Taken from the static helper field in Lizenzen right after the -3 check, not from
			// the database.
			this.validTo = Lizenzen.helperSoftLizenz_ValidTo;
		}
		public bool InsertSoftLicense(DB_Connection DbConn, string Key1, int Key2, string Name, DateTime ValidTo, byte[] DataArray)
		{
			bool result;
			try
			{
				// Exceptions are enabled on the connection, and any exception in this block makes
				// the method return false.
				DbConn.EnableExceptions();
				// DateTime.MaxValue is stored as NULL, meaning no expiry. GetValidTo maps NULL
				// back to MaxValue.
				DbConn.InsertValues("mandanten.seckeytable_v4", new Parameter[]
				{
					new Parameter("Key1", Key1),
					new Parameter("Key2", Key2),
					new Parameter("dateValidTo", (ValidTo == DateTime.MaxValue) ? DBNull.Value : (object)ValidTo),
					new Parameter("aName", Name),
					new Parameter("blobLicense", DataArray)
				});
				// The cached expiry changes only when the written keys match this instance, so
				// other rows can be written without affecting it.
				if (this.Key1 == Key1 && this.Key2 == Key2)
				{
					this.validTo = ValidTo;
				}
				result = true;
			}
			catch
			{
				result = false;
			}
			return result;
		}
		public bool UpdateSoftLicense(DB_Connection DbConn, string Key1, int Key2, string Name, DateTime ValidTo, byte[] DataArray)
		{
			bool result;
			try
			{
				DbConn.EnableExceptions();
				// Unlike the insert, the WHERE clause is built as text through
				// DbTools.ValueToDBValue, not passed as parameters.
				DbConn.UpdateValues("mandanten.seckeytable_v4", "Key1=" + DbTools.ValueToDBValue(Key1) + " AND Key2=" + DbTools.ValueToDBValue(Key2), new Parameter[]
				{
					new Parameter("dateValidTo", (ValidTo == DateTime.MaxValue) ? DBNull.Value : (object)ValidTo),
					new Parameter("aName", Name),
					new Parameter("blobLicense", DataArray)
				});
				if (this.Key1 == Key1 && this.Key2 == Key2)
				{
					this.validTo = ValidTo;
				}
				result = true;
			}
			catch
			{
				result = false;
			}
			return result;
		}
		public bool DeleteSoftLicense(DB_Connection DbConn)
		{
			bool result;
			try
			{
				DbConn.EnableExceptions();
				DbConn.DeleteRow("mandanten.seckeytable_v4", "Key1=" + DbTools.ValueToDBValue(this.Key1) + " AND Key2=" + DbTools.ValueToDBValue(this.Key2));
				// After a successful delete the status becomes Ungültig, but ValidTo keeps its
				// previous value.
				this.lizenzStatus = SoftLizenzStatus.Ungültig;
				result = true;
			}
			catch
			{
				result = false;
			}
			return result;
		}
		public FenvitoDate GetValidTo(DB_Connection DbConn, string Key1, int Key2)
		{
			FenvitoDate result;
			try
			{
				DB_Connection conn = DbConn;
				// Falls back to Lizenzen.GetClientDbConn when the given connection is null or not
				// open, and returns null if that connection is not open either.
				if (conn == null || conn.State != System.Data.ConnectionState.Open)
				{
					conn = Lizenzen.GetClientDbConn();
					if (conn == null || conn.State != System.Data.ConnectionState.Open)
					{
						result = null;
						return result;
					}
				}
				conn.EnableExceptions();
				System.Collections.IList singleRow_Raw = conn.getSingleRow_Raw("SELECT dateValidTo,Key1 FROM mandanten.seckeytable_v4 WHERE Key1=? AND Key2=?", new Parameter[]
				{
					new Parameter("Key1", Key1),
					new Parameter("Key2", Key2)
				});
				// Null means no matching row, which callers must tell apart from the MinValue
				// returned on an exception.
				if (singleRow_Raw == null || singleRow_Raw.Count == 0)
				{
					result = null;
				}
				else
				{
					// A NULL dateValidTo column means unlimited and becomes DateTime.MaxValue.
					result = new FenvitoDate((singleRow_Raw[0] == null) ? DateTime.MaxValue : Convert.ToDateTime(singleRow_Raw[0]));
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message);
				// Errors are written to Trace and reported as DateTime.MinValue, converted to
				// FenvitoDate.
				result = (FenvitoDate)DateTime.MinValue;
			}
			return result;
		}
		public SoftLizenzStatus RefreshLicense()
		{
			// Uses id -2, so a successful refresh gives BlockiertVorBenutzungsstart rather than
			// Gültig.
			this.CheckExtendedFeature(-2);
			return this.LizenzStatus;
		}
		public SoftLizenzStatus LizenzStatus
		{
			[DebuggerStepThrough]
			get
			{
				return this.lizenzStatus;
			}
		}
		public DateTime ValidTo
		{
			[DebuggerStepThrough]
			get
			{
				return this.validTo;
			}
		}
	}
}
