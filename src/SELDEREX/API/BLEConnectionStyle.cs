/*
 * Names three Bluetooth LE connection styles: SCAN, OS and InApp.
 */
namespace SELDEREX.API
{
    public enum BLEConnectionStyle
    {
        SCAN,
        OS,
        InApp
    }
}
