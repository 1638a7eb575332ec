/*
 * Manages one configuration file at a fixed path under the machine-wide application data folder,
 * creating that folder on construction. Archive renames the current file with a UTC timestamp
 * suffix, TryRestoreLast moves the newest such archive back into place, and GetVerifiedJson passes
 * the file to ConfigVerifier and returns its result. Archive and restore failures are logged and
 * swallowed, while folder creation and verification failures are logged and rethrown.
 */
using System;
using System.IO;
using System.Linq;
using Torritix.GalveVex.DataManager;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Utility = Torritix.GalveVex.Sdk.Common.Utilities;

namespace Instrumentation.DataManager;

internal class ConfigurationManager
{
    private IDtpLog _log;

    internal ConfigurationManager(IDtpLog log)
    {
        _log = log;
        // _filePath gets its value from its field initializer, which runs before this body, so the
        // folder can be derived from it here; a failure rethrows and aborts construction.
        _directoryName = CreateFolderIfNotExists();
        _fileName = Path.GetFileName(_filePath);
        _fileNameWithoutExtension = Path.GetFileNameWithoutExtension(_fileName);
        _extension = Path.GetExtension(_fileName);
    }

    internal bool Exists() => File.Exists(_filePath);

    internal bool TryRestoreLast()
    {
        try
        {
            // The twelve ? wildcards match the twelve-digit timestamp Archive writes, and because
            // those digits are fixed width, a descending ordinal sort puts the most recent archive
            // first.
            string? lastFile = SortInDescendingOrder(Directory.GetFiles(_directoryName, _fileNameWithoutExtension + ".????????????" + _extension))
                                .FirstOrDefault();
            if (lastFile is null)
            {
                _log.Info("No previous config file was found.");
                return false;
            }

            _log.Info($"Renaming \"{lastFile}\" to \"{_filePath}\"");
            // File.Move throws if the target already exists, which lands in the catch and returns
            // false.
            File.Move(lastFile, _filePath);
            return true;
        }
        catch (Exception ex)
        {
            _log.Info(ex, "Cannot restore the last configuration file.");
            return false;
        }

        string[] SortInDescendingOrder(string[] strings)
        {
            Array.Sort(strings, (s1, s2) => -String.CompareOrdinal(s1, s2));
            return strings;
        }
    }

    internal void Archive()
    {
        try
        {
            // yyMMddHHmmss always yields twelve digits, the shape TryRestoreLast searches for; a
            // second archive within the same second makes the move throw, which is only logged.
            string archivedFilename = $"{_fileNameWithoutExtension}.{DateTimeOffset.UtcNow:yyMMddHHmmss}{_extension}";
            _log.Info($"Renaming \"{_fileName}\" to \"{archivedFilename}\"");
            File.Move(_filePath, Path.Combine(_directoryName, archivedFilename));
        }
        catch (Exception ex)
        {
            _log.Info(ex, "Cannot archive the configuration file.");
        }
    }

    internal string GetVerifiedJson()
    {
        try
        {
            return new ConfigVerifier(_log)
            {
                EncodedCertData = "ENCODED_CERTIFICATE_PLACEHOLDER"
            }.VerifyConfig(_filePath);
        }
        catch (Exception ex)
        {
            _log.Error("Failure during decoding of the config file")
                .Debug(ex);
            // Rethrown so callers still see the failure after it is logged.
            throw;
        }
    }

    private readonly string _directoryName;

    private string CreateFolderIfNotExists()
    {
        try
        {
            string directory = Path.GetDirectoryName(_filePath)!;
            Directory.CreateDirectory(directory);
            return directory;
        }
        catch (Exception ex)
        {
            _log.Error("The ConfigurationManager's folder could not be created")
                .Debug(ex);
            throw;
        }
    }
    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Torritix",
        "DTP",
        "Config",
        "DTPConfig.dat");

    private readonly string _fileName;
    private readonly string _fileNameWithoutExtension;
    private readonly string _extension;
}
