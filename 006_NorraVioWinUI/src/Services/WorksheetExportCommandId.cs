/*
 * Identifies worksheet export commands: preview, then copy, DOCX, PDF and print bridge for each of
 * the student and teacher versions, plus exchange and ODF exports.
 */
namespace NorraVio.WinUI.Services;

public enum WorksheetExportCommandId
{
    PreviewStudentAndTeacher,
    CopyStudent,
    CopyTeacher,
    ExportStudentDocx,
    ExportTeacherDocx,
    ExportStudentPdf,
    ExportTeacherPdf,
    PrintStudentPdfBridge,
    PrintTeacherPdfBridge,
    ExportSoldeRenExchange,
    ExportOdf,
}
