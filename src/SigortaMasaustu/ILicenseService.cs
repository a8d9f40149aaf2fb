/*
 * Contract for the device's license: its identity, check, status text and installation.
 */
using DraneRa;
namespace SigortaMasaustu;

internal interface ILicenseService
{
    string Device { get; }
    LicenseResult Check();
    string Status();
    void Install(string path);
}
