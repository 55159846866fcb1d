/*
 * Holds one lazily created shared object with three flags recording whether version policies were
 * modified; the flags start false.
 */
#region


#endregion

namespace TAInstaller.Ring
{
    class PersitedVersionRingPolicy
    {
        private static PersitedVersionRingPolicy instance = null;

        public bool isVersionPolicyModified { get; set; }
        public bool isTMVersionPolicyModified { get; set; }
        public bool isTAVersionPolicyModified { get; set; }

        public static PersitedVersionRingPolicy GetPersitedRingDataClassInstance()
        {
            if (instance == null)
            {
                instance = new PersitedVersionRingPolicy();
            }
            return instance;
        }
    }
}
