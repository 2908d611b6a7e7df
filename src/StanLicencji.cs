/*
 * Licence states: full, demo, expired demo, invalid, missing key.
 */
namespace RaportDobowy
{
    public enum StanLicencji
    {
        Pelna = 0,
        Demo = 1,
        DemoWygaslo = 2,
        Nieprawidlowa = 3,
        BrakKlucza = 4,
    }
}
