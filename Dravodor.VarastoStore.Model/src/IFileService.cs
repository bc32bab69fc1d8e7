/*
 * File system helpers that ensure a folder, or a file's folder, exists and return the path, check
 * read and write access on a directory, and list log files in a date range or locate the logs
 * folder.
 */
using System;
using System.Collections.Generic;

namespace Dravodor.VarastoStore.Model
{
    public interface IFileService : IAutoServiceRegister
    {
        string CheckFolderPathAndCreateFolderIfDoesNotExist(string path);
        string CheckFilePathAndCreateFolderIfDoesNotExist(string path);
        bool HasWritePermissionOnDir(string folderPath);
        bool HasReadPermissionOnDir(string folderPath);
        List<string> GetLogFiles(string path, DateTime dateFrom, DateTime dateTo);
        string GetAbsolutePathToLogsFolder();
    }
}
