/*
 * Names every workspace page with fixed integer values. WebModule parses module keys into these
 * names case-insensitively, so renaming a member breaks loading of the matching module row.
 */
namespace CyteRel.Native
{
    public enum WorkspacePage
    {
        /// <summary>
        /// None is the zero value, so an unset WorkspacePage field reads as None.
        /// </summary>
        None = 0,
        Day = 1,
        WaitingRoom = 2,
        Patients = 3,
        Team = 4,
        Stock = 5,
        Products = 6,
        Providers = 7,
        Usage = 8,
        Orders = 9,
        Categories = 10,
        Advanced = 11,
        Lots = 12,
        Inventories = 13,
        Consumption = 14,
        Reorder = 15,
        StockSettings = 16,
        Configuration = 17,
        Practice = 18,
        Satisfaction = 19,
        Professional = 20,
        MedicalActs = 21,
        Hours = 22,
        AdvancedSettings = 23,
        Billing = 24,
        Digital = 25,
        Sms = 26,
        Security = 27,
        Messaging = 28,
        Voice = 29,
        NewProduct = 30,
        Teleconsultation = 31,
        DocumentCenter = 32,
        InvoiceTemplate = 33,
        QuoteTemplate = 34,
        DocumentLibrary = 35,
        LocalNetwork = 36,
        MyProfile = 37
    }
}
