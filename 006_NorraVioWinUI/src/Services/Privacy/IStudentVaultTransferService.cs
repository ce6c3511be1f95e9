/*
 * Combined transfer contract joining the export, verification and import services in one
 * interface, plus status, a startup binding check and recovery of an activation left incomplete.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Privacy;

public interface IStudentVaultTransferService : IStudentVaultTransferExportService, IStudentVaultTransferVerificationService, IStudentVaultTransferImportService
{
    StudentVaultTransferStatus GetStatus();
    StudentVaultStartupBindingResult EnsureStartupBinding();
    StudentVaultActivationRecoveryResult RecoverIncompleteActivation();
}
