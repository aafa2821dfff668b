/*
 * Vendor packages are zip files in the file database, and each is downloaded by id into a per-id
 * folder under the temp path's vendors folder, unpacked, and read through its content.xml
 * manifest. Activation moves the package assembly into a local folder keyed by package id and file
 * id, registers that folder with the composition container and, on request, stores the package's
 * images, templates, language files and issuer files as system files tied to the package id.
 * Deactivation unregisters and deletes that local folder and removes matching resource rows.
 * GetContent, Activate and Deactivate each delete the temporary extraction folder in a finally
 * block once a package was found.
 */
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.PowerCloud;
using SWConfigDataSharedLib.Tracing;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RenviLix.Server.SystemPhones
{
    static class PackageHandler
    {
        static STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServices, typeof(PackageHandler));
        /// <summary>
        /// Cache for DllBaseFolder; null means the path has not been built yet.
        /// </summary>
        static string _dllBaseFolder = null;

        internal static string DllBaseFolder
        {
            get
            {
                // Built once on first access, then the same string is returned for the life of the
                // process.
                if (_dllBaseFolder != null)
                    return _dllBaseFolder;

                // if assemblies changes, the current running process is not able to reload a different assembly
                // so create a folder with returned package unique id
                _dllBaseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    SWConfigDataSharedLib.Globalization.SResourceManager.Localize(SWConfigDataSharedLib.Globalization.SStringResources.CompanyStrClient), "LORVENIA");
                return _dllBaseFolder;
            }
        }

        /// <summary>
        /// Returns the deserialized manifest, or null when no database row exists for fileId; the
        /// extracted folder is deleted even if deserialization throws.
        /// </summary>
        internal static IpPbx.LORVENIA.Provisioning.Model.Content GetContent(Guid fileId)
        {
            var packageFolder = GetPackageFromDatabase(fileId); //download
            if (packageFolder == null) return null;

            try
            {
                var contentFile = new FileInfo(Path.Combine(packageFolder.FullName, "content.xml"));
                if (!contentFile.Exists)
                {
                    ClassTrace.TraceError(nameof(GetContent), "Builder package does not contain content.xml");
                }

                return IpPbx.LORVENIA.Provisioning.Model.Content.DeserializeFromFile(contentFile.FullName);
            }
            finally
            {
                packageFolder.Delete(true);
            }
        }

        /// <summary>
        /// methodName serves only as the trace source for type-load failures. A
        /// ReflectionTypeLoadException is traced with each of its loader exceptions and swallowed;
        /// any other exception propagates after the temp folder is removed.
        /// </summary>
        internal static void Activate(
            string methodName,
            Guid fileId,
            bool resources
        )
        {
            var packageFolder = GetPackageFromDatabase(fileId); //download
            if (packageFolder == null)
            {
                ClassTrace.TraceError(nameof(Activate), "Vendor package no found");
                return;
            }

            try
            {
                var contentFile = new FileInfo(Path.Combine(packageFolder.FullName, "content.xml"));
                if (!contentFile.Exists)
                {
                    ClassTrace.TraceError(nameof(Activate), "Builder package does not contain content.xml");
                }

                var content = IpPbx.LORVENIA.Provisioning.Model.Content.DeserializeFromFile(contentFile.FullName);
                // Gives DllBaseFolder\<PackageId>\<fileId>. A PackageId such as ..\x resolves
                // beside DllBaseFolder rather than inside it, so CombineWithinFolder throws
                // InvalidDataException before anything is created.
                var localPackageDir = CombineWithinFolder(DllBaseFolder, content.PackageId, fileId.ToString());
                var localFolder = new DirectoryInfo(localPackageDir);
                if (!localFolder.Exists) localFolder.Create();

                var tempFile = CombineWithinFolder(packageFolder.FullName, content.AssemblyFileName);
                var targetFile = CombineWithinFolder(localPackageDir, content.AssemblyFileName);

                var fileInfo = new FileInfo(targetFile);
                // When an older copy exists, a failure of either the delete or the move is only
                // traced, and activation goes on with whatever file is then in the target folder.
                if (fileInfo.Exists)
                {
                    try
                    {
                        fileInfo.Delete();
                        File.Move(tempFile, targetFile);
                    }
                    catch (Exception)
                    {
                        ClassTrace.TraceError(nameof(Activate), "Assembly can not be replaced because it is already loaded. Restart is required!");
                    }
                }
                else
                {
                    File.Move(tempFile, targetFile);
                }

                // Registration comes after the assembly has been moved in, with recompose set.
                Provisioning.AddFolderCompositionContainer(localPackageDir, recompose: true);

                if (resources)
                {
                    // All four lists are built before any database write, so one manifest entry
                    // that resolves outside the extraction folder throws and none of the resources
                    // are written.
                    var images = content.Images.Select(x => new FileInfo(CombineWithinFolder(packageFolder.FullName, x))).ToList();
                    var templates = content.Templates.Select(x => new FileInfo(CombineWithinFolder(packageFolder.FullName, x))).ToList();
                    var languageFiles = content.LanguageFiles.Select(x => new FileInfo(CombineWithinFolder(packageFolder.FullName, x))).ToList();
                    var certificates = content.Issuer.Select(x => new FileInfo(CombineWithinFolder(packageFolder.FullName, x))).ToList();

                    // Images go to Directory, templates to Style, language files to Localization
                    // and issuer files to Cacert, each as a system-scope file tied to the package
                    // id.
                    foreach (var image in images) WriteFileToDatabase(image, PreDefinedFileCategory.Directory, content);
                    foreach (var template in templates) WriteFileToDatabase(template, PreDefinedFileCategory.Style, content);
                    foreach (var loc in languageFiles) WriteFileToDatabase(loc, PreDefinedFileCategory.Localization, content);
                    foreach (var certificate in certificates) WriteFileToDatabase(certificate, PreDefinedFileCategory.Cacert, content);
                }

                // Runs whether or not resources is true.
                Security.Certificates.ClientCertificates.ReloadIssuerCertificates();
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                ClassTrace.TraceError(methodName, "Initializing the device connection framework failed: {0}", ex.Message);
                foreach (Exception x in ex.LoaderExceptions)
                {
                    ClassTrace.TraceError(methodName, $"LoaderException: {x.Message}");
                    ClassTrace.TraceException(x, true);
                }
            }
            finally
            {
                packageFolder.Delete(true);
            }
        }

        /// <summary>
        /// deactivate vendor package
        /// </summary>
        /// <param name="fileId">unique file id</param>
        /// <param name="resources">delete vendor resources and certificates</param>
        /// <returns>folder path of package local files</returns>
        internal static string Deactivate(Guid fileId, bool resources)
        {
            var packageFolder = GetPackageFromDatabase(fileId); //download
            if (packageFolder == null) return null;

            try
            {
                var contentFile = new FileInfo(Path.Combine(packageFolder.FullName, "content.xml"));
                if (!contentFile.Exists)
                {
                    ClassTrace.TraceError(nameof(Deactivate), "Builder package does not contain content.xml");
                }

                var content = IpPbx.LORVENIA.Provisioning.Model.Content.DeserializeFromFile(contentFile.FullName);
                // Same path Activate built for this package id and file id, so the unregister and
                // delete below target the activated copy.
                var localPackageDir = CombineWithinFolder(DllBaseFolder, content.PackageId, fileId.ToString());

                // The folder leaves the container before it is deleted; a failed delete is traced
                // only as a warning, and the path is still returned.
                Provisioning.RemoveFolderFromCompositionContainer(localPackageDir, recompose: true);

                var localFolder = new DirectoryInfo(localPackageDir);
                if (localFolder.Exists)
                {
                    try
                    {
                        localFolder.Delete(true);
                        ClassTrace.Trace(nameof(Deactivate), "Folder deleted: {0}", localFolder.FullName);
                    }
                    catch (Exception ex)
                    {
                        ClassTrace.TraceWarning(nameof(Deactivate), $"Deleting folder {localFolder.FullName} failed with {ex.Message}");
                    }
                }

                if (resources)
                {
                    // Only images, templates and language files are removed here; Issuer entries
                    // are not deleted.
                    var images = content.Images.Select(x => new FileInfo(Path.Combine(packageFolder.FullName, x))).ToList();
                    var templates = content.Templates.Select(x => new FileInfo(Path.Combine(packageFolder.FullName, x))).ToList();
                    var languageFiles = content.LanguageFiles.Select(x => new FileInfo(Path.Combine(packageFolder.FullName, x))).ToList();

                    foreach (var image in images) DeleteFileFromDatabase(image, PreDefinedFileCategory.Directory, content);
                    foreach (var template in templates) DeleteFileFromDatabase(template, PreDefinedFileCategory.Style, content);
                    foreach (var loc in languageFiles) DeleteFileFromDatabase(loc, PreDefinedFileCategory.Localization, content);
                }

                return localPackageDir;
            }
            finally
            {
                packageFolder.Delete(true);
            }
        }

        /// <summary>
        /// Joins the parts onto baseFolder and checks that the resolved full path starts,
        /// case-insensitively, with the resolved base plus one trailing separator, then returns the
        /// unresolved combined path. Example: base C:\t with part ..\x resolves to C:\x, which does
        /// not start with C:\t\, so it throws. The separator also keeps C:\tx from passing as
        /// inside C:\t, and parts that resolve to the base itself are rejected as well.
        /// </summary>
        private static string CombineWithinFolder(string baseFolder, params string[] parts)
        {
            var combined = Path.Combine(new[] { baseFolder }.Concat(parts).ToArray());
            var basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(combined);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Package path '{string.Join("/", parts)}' is outside of folder '{baseFolder}'");
            return combined;
        }

        /// <summary>
        /// Writes the file data for id to %TEMP%\vendors\&lt;id&gt;\&lt;row Name&gt;, extracts the
        /// zip into that same folder and returns it, or returns null when the database has no row
        /// for id.
        /// </summary>
        private static DirectoryInfo GetPackageFromDatabase(Guid id)
        {
            var targetFolder = new DirectoryInfo(Path.GetTempPath());
            // The vendors folder is matched by exact name; when it has just been created, no
            // leftover id folder can exist.
            if (!targetFolder.GetDirectories().Any(x => x.Name == "vendors"))
            {
                targetFolder = targetFolder.CreateSubdirectory("vendors");
            }
            else
            {
                targetFolder = new DirectoryInfo(Path.Combine(targetFolder.FullName, "vendors"));

                var folder = new DirectoryInfo(Path.Combine(targetFolder.FullName, id.ToString()));
                // Clears what an earlier call for this id left behind, so the new download and
                // extraction start in an empty folder.
                if (folder.Exists) folder.Delete(true);
            }

            var packageFolder = targetFolder.CreateSubdirectory(id.ToString());

            DMFiles dmFiles = new DMFiles();
            SWConfigDataLib.Datamanager.DataSetFiles filesDataSet = new SWConfigDataLib.Datamanager.DataSetFiles();
            dmFiles.fillDataSetWithFile(ref filesDataSet, id, System.Data.IsolationLevel.ReadCommitted);

            if (filesDataSet.Files.Count == 0)
            {
                ClassTrace.TraceError(nameof(GetPackageFromDatabase), $"No vendor package found with id='{id}'");
                return null;
            }

            // Only the first returned row is used; its Name becomes the zip file name.
            var file = filesDataSet.Files[0];

            var lastModification = file.LastModification;
            var fileName = file.Name;

            var files = new RenviLix.WebServices.CFilesFacadeImpl(); //we expect files only for assigned locations in database and ignore FilePath and xmlPath
            var tempFile = Path.Combine(packageFolder.FullName, fileName);
            // OpenWrite does not truncate, but the folder was just created, so the file is new.
            using (var tempStream = File.OpenWrite(tempFile))
            {
                IpPbx.Configuration.Controller.Model.FileDataInfo tmp;
                var adapter = Server.FileDataLocations.FileDataLocationFactory.Get().GetFileDataLocationAdapter(id, out tmp);
                var data = adapter.GetFileData();
                tempStream.Write(data, 0, data.Length);
            }

            // The zip stays inside the folder and is removed with it by the caller's recursive
            // delete.
            ZipFile.ExtractToDirectory(tempFile, packageFolder.FullName);
            return packageFolder;
        }

        /// <summary>
        /// Reads the whole file into memory and adds it under its own file name and the category's
        /// name as a system-scope file, passing content.PackageId along; DeleteFileFromDatabase
        /// later picks a package's rows by a Description equal to that id.
        /// </summary>
        private static void WriteFileToDatabase(FileInfo fileInfo, PreDefinedFileCategory category, IpPbx.LORVENIA.Provisioning.Model.Content content)
        {
            var genericFileOperationAdapter = new FileDataLocations.GenericFileOperationAdapter();
            genericFileOperationAdapter.AddFile
                (
                fileInfo.Name,
                FileScope.System,
                category.ToString(),
                0,
                0,
                false,
                false,
                content.PackageId,
                false,
                false,
                false,
                "",
                System.IO.File.ReadAllBytes(fileInfo.FullName),
                true
                );
        }

        /// <summary>
        /// Loads system-scope rows with the same name and category, marks for deletion only those
        /// whose Description equals the package id, then saves the changes without file data. Rows
        /// with a null Description are skipped, so same-named files from other packages stay.
        /// </summary>
        private static void DeleteFileFromDatabase(FileInfo fileInfo, PreDefinedFileCategory category, IpPbx.LORVENIA.Provisioning.Model.Content content)
        {
            DMFiles dmFiles = new DMFiles();
            SWConfigDataLib.Datamanager.DataSetFiles filesDataSet = new SWConfigDataLib.Datamanager.DataSetFiles();
            dmFiles.fillDataSetWithByMainKey(
                ref filesDataSet,
                fileInfo.Name,
                FileScope.System,
                category.ToString(),
                0,
                0,
                "",
                System.Data.IsolationLevel.ReadCommitted);

            foreach (SWConfigDataLib.Datamanager.DataSetFiles.FilesRow filesRow in filesDataSet.Files)
            {
                if (filesRow.IsDescriptionNull())
                    continue;

                if (filesRow.Description.Equals(content.PackageId))
                    filesRow.Delete();
            }

            dmFiles.updateDataSetWithoutFileData(filesDataSet);
        }
    }
}
