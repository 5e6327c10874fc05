/*
 * Database kinds. Each name, after the "Database_" prefix, forms its Addressables key.
 */
namespace ELLEDEX.Database
{
    public enum ScriptableObjectDatabaseType
    {
        LostSchoolmates
    }
}
