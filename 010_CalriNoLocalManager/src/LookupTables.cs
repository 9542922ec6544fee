using System.Collections;
/// <summary>
/// Holds two static Hashtables that are null until some code assigns them.
/// </summary>
class LookupTables
{
 internal static Hashtable FirstTable;
 internal static Hashtable SecondTable;
}
