/*
 * One scanned barcode as a row of the local SQLite file: the branch it was scanned for and the code.
 * MainPage gives each new row the highest id plus one.
 */
using SQLite;

namespace XamarinForms.LocationService
{
    public class BarcodeScannedItems
    {
        [PrimaryKey]
        public int id { get; set; }
        public string bankName { get; set; }
        public string barcodeScanned { get; set; }
    }
}
