namespace NorraVio.WinUI.Services.Reports;

public enum ReportOutputStructure
{
    Prose,
    StructuredSections,
    BulletSections
}
