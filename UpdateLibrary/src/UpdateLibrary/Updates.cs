/*
 * Represents one fixed database row with ID 1 that is never new. Its only state is a modified
 * flag, which SetModified sets and Save or Reject clear without storing anything, while Delete
 * does nothing.
 */
namespace UpdateLibrary
{
    using DatabaseLibrary;
    using DatabaseLibrary.Base;

    public class Updates : IDatensatz, IDatabaseRow
    {
        private bool modified = false;

        #region properties

        public int ID { get { return 1; } }

        public bool IsNew { get { return false; } }

        public bool Modified { get { return modified; } }

        #endregion properties

        #region constructors

        #endregion constructors

        #region methodes

        public void Delete() { }

        public void Save()
        {
            modified = false;
        }

        public void Reject()
        {
            modified = false;
        }

        public void SetModified()
        {
            modified = true;
        }

        #endregion methodes
    }
}
