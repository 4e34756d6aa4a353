/*
 * Keeps an XML audit trail beside a quantitation batch file. While a batch is open, entries for
 * the current session go into a temporary XML file. On save, they are merged with the entries
 * already in the audit file, written through a hash writer that stamps a file hash and the batch's
 * hash code, and copied over the audit file. The caller drives it through hooks around batch
 * operations: BeforeNew or BeforeOpen, then AddEntry calls, then AfterSave or
 * BeforeSaveAs/AfterSaveAs, then AfterClose or Dispose. A non-null m_stream marks active trailing
 * and blocks a second batch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative.Compliance.Properties;

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative.Compliance
{
    /// <summary>
    /// Tracks at most one batch at a time; the state fields at the end of the class decide what
    /// each hook opens, merges or deletes, so hooks must be called in the order the overview
    /// describes.
    /// </summary>
    public sealed class AuditTrailFile : IDisposable
    {
        /// <summary>
        /// Error category name to be used with tracing.
        /// </summary>
        private const string CatError = "[ERROR] AuditTrailFile";
        /// <summary>
        /// Method entry category name to be used with tracing.
        /// </summary>
        private const string CatEnter = "[ENTER] AuditTrailFile";
        /// <summary>
        /// Method finish category name to be used with tracing.
        /// </summary>
        private const string CatFinish = "[FINISH] AuditTrailFile";
        /// <summary>
        /// Verbose category name to be used with tracing.
        /// </summary>
        private const string CatVerbose = "[VERBOSE] AuditTrailFile";

        /// <summary>
        /// Batch file suffixes, matched case-insensitively, that GetAuditFilePath strips from a
        /// batch name; GetBatchFilePath always maps back to the binary one.
        /// </summary>
        public static string BatchExtensionXml = ".batch.xml";
        public static string BatchExtensionBin = ".batch.bin";
        /// <summary>
        /// Suffix that turns a stripped batch name into the audit file name, and that
        /// GetBatchFilePath removes again.
        /// </summary>
        public const string FileExtention = ".audit.xml";

        /// <summary>
        /// Element of an XML batch file whose HashCode attribute Save reads when the binary header
        /// yields no hash.
        /// </summary>
        internal const string Tag_QuantitationDataSet = "QuantitationDataSet";

        /// <summary>
        /// Root element of both the saved audit file and the session temp file; only the saved file
        /// gets the version and batchHashCode attributes.
        /// </summary>
        public const string Tag_Root = "QuantAuditTrail";
        public const string Tag_Version = "version";

        /// <summary>
        /// Attribute name handed to XmlHashWriter both for writing the file hash in Save and for
        /// checking it in BeforeOpen, so the two must stay identical.
        /// </summary>
        public const string Tag_HashCode = "hashCode";
        public const string Tag_BatchHashCode = "batchHashCode";

        /// <summary>
        /// Each entry is one empty Entry element with every value stored in the attributes below,
        /// which is why readers can move between entries with ReadToNextSibling.
        /// </summary>
        private const string Tag_Entry = "Entry";
        private const string Tag_Name = "name";
        private const string Tag_User = "user";
        private const string Tag_Time = "time";
        private const string Tag_Action = "action";
        private const string Tag_Reason = "reason";
        private const string Tag_Comment = "comment";
        private const string Tag_Succeeded = "succeeded";
        private const string Tag_ExceptionMessage = "exceptionMessage";
        private const string Tag_Exception = "exception";

        /// <summary>
        /// Value type that callers create once and refill inside read loops; ReadXml overwrites
        /// every field, so nothing carries over from the previous entry.
        /// </summary>
        private struct Entry
        {
            /// <summary>
            /// Records the outcome of a command: succeeded is true exactly when exception is null,
            /// and then message and exception text stay null; otherwise both the short message and
            /// the full ToString text are kept. The time is the local clock at construction and the
            /// comment starts empty.
            /// </summary>
            internal Entry(string user, IComplianceLightCommand command, string reason, Exception exception)
            {
                m_name      = command.Name;
                m_user      = user;
                m_time      = DateTime.Now;
                m_action    = command.ActionString;
                m_reason    = reason;
                m_comment   = null;
                m_succeeded = null == exception;
                m_message   = null != exception ? exception.Message : null;
                m_exception = null != exception ? exception.ToString() : null;
            }
            /// <summary>
            /// Rebuilds an entry from a dataset row, keeping the row's original time, so
            /// Save(dataset) can rewrite session entries unchanged.
            /// </summary>
            internal Entry(AuditTrailDataSet.EntryRow row)
            {
                m_name      = row.Name;
                m_user      = row.User;
                m_time      = row.Time;
                m_action    = row.Action;
                m_reason    = row.Reason;
                m_comment   = row.Comment;
                m_succeeded = row.Succeeded;
                m_message   = row.Message;
                m_exception = row.Exception;
            }
            /// <summary>
            /// Used for entries that do not come from a command, such as user validation; the time
            /// is stamped now, not taken from the arguments.
            /// </summary>
            internal Entry(string name, string user, string action, string reason, string comment, bool succeeded, string message, string exception)
            {
                m_name      = name;
                m_user      = user;
                m_time      = DateTime.Now;
                m_action    = action;
                m_reason    = reason;
                m_comment   = comment;
                m_succeeded = succeeded;
                m_message   = message;
                m_exception = exception;
            }

            internal string Name            { get { return m_name;         } }
            internal string User            { get { return m_user;         } }
            internal DateTime Time          { get { return m_time;         } }
            internal string Action          { get { return m_action;       } }
            internal string Reason          { get { return m_reason;       } }
            internal string Comment         { get { return m_comment;      } }
            internal bool Succeeded         { get { return m_succeeded;    } }
            internal string Message         { get { return m_message;      } }
            internal string Exception       { get { return m_exception;    } }

            /// <summary>
            /// Time uses XmlDateTimeSerializationMode.Local, the same mode ReadXml parses with, so
            /// a round trip keeps local clock values; succeeded is written in XML boolean form.
            /// </summary>
            internal void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement(Tag_Entry);
                writer.WriteAttributeString(Tag_Name, m_name);
                writer.WriteAttributeString(Tag_User, m_user);
                writer.WriteAttributeString(Tag_Time, XmlConvert.ToString(m_time, XmlDateTimeSerializationMode.Local));
                writer.WriteAttributeString(Tag_Action, m_action);
                writer.WriteAttributeString(Tag_Reason, m_reason);
                writer.WriteAttributeString(Tag_Comment, m_comment);
                writer.WriteAttributeString(Tag_Succeeded, XmlConvert.ToString(m_succeeded));
                writer.WriteAttributeString(Tag_ExceptionMessage, m_message);
                writer.WriteAttributeString(Tag_Exception, m_exception);
                writer.WriteEndElement();
            }
            /// <summary>
            /// Leaves the reader on the Entry element it read, so the caller's ReadToNextSibling
            /// continues from there.
            /// </summary>
            internal void ReadXml(XmlReader reader)
            {
                // If the reader already sits on an Entry start element, it is read in place;
                // otherwise the reader scans forward to the next one, and an XmlException with the
                // load error text is thrown when none remains.
                if ((XmlNodeType.Element != reader.NodeType || Tag_Entry != reader.Name) &&
                    !reader.ReadToFollowing(Tag_Entry))
                    throw new XmlException(Resources.Exp_AuditTrailFileLoadError);
                
                m_name      = reader.GetAttribute(Tag_Name);
                m_user      = reader.GetAttribute(Tag_User);
                m_time      = XmlConvert.ToDateTime(reader.GetAttribute(Tag_Time), XmlDateTimeSerializationMode.Local);
                m_action    = reader.GetAttribute(Tag_Action);
                m_reason    = reader.GetAttribute(Tag_Reason);
                m_comment   = reader.GetAttribute(Tag_Comment);
                m_succeeded = XmlConvert.ToBoolean(reader.GetAttribute(Tag_Succeeded));
                m_message   = reader.GetAttribute(Tag_ExceptionMessage);
                m_exception = reader.GetAttribute(Tag_Exception);
            }

            private string m_name;
            private string m_user;
            private DateTime m_time;
            private string m_action;
            private string m_reason;
            private string m_comment;
            private bool m_succeeded;
            private string m_message;
            private string m_exception;
        }

        /// <summary>
        /// All state starts empty; nothing is trailed until BeforeNew with auditTrail set or
        /// BeforeOpen succeeds.
        /// </summary>
        internal AuditTrailFile()
        { }

        /// <summary>
        /// The finalizer performs no cleanup; streams and files are released only through Dispose,
        /// AfterClose, or AfterNew after a failure.
        /// </summary>
        ~AuditTrailFile()
        { }

        /// <summary>
        /// Cleans up resources engaged by this object.
        /// </summary>
        public void Dispose()
        {
            // Clean releases every stream and deletes the temp file and any unsaved new audit file
            // before finalization is suppressed.
            Clean();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// True from a successful BeforeNew or BeforeOpen until Clean; AddEntry uses the temp
        /// writer as its own equivalent check.
        /// </summary>
        internal bool IsTrailing { get { return null != m_stream;} }

        /// <summary>
        /// Cleans all changes this obect introduced into the file system since the last call to 'Clean'.
        /// </summary>
        private void Clean()
        {
            // Releases state in a fixed order: each stream is disposed before its file is deleted.
            // The streams are opened without FileShare.Delete, so deleting an open file fails, and
            // TryDeleteFile would then only trace the error and leave the file behind.
            Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "Clean", CatEnter);
            try
            {
                if (null != m_stream)
                {
                    m_stream.Dispose();
                    m_stream = null;
                }
                // The audit file is deleted only when BeforeNew created it and no save has run
                // since; AfterSave and AfterSaveAs clear m_created. An existing file opened by
                // BeforeOpen is never deleted here.
                if (m_created && !string.IsNullOrEmpty(m_path) && File.Exists(m_path))
                    TryDeleteFile(m_path);
                m_created = false;
                m_path = null;

                // The temp file is always removed, so session entries that were never merged by a
                // save are discarded.
                if (null != m_tempWriter)
                {
                    m_tempWriter.Close();
                    m_tempWriter = null;
                }
                if (null != m_tempStream)
                {
                    m_tempStream.Dispose();
                    m_tempStream = null;
                }
                if (!string.IsNullOrEmpty(m_tempPath) && File.Exists(m_tempPath))
                    TryDeleteFile(m_tempPath);
                m_tempPath = null;

                // Only the stream of a pending save-as is released here; deleting its reserved
                // file is left to CleanSaveAs.
                if (null != m_saveAsStream)
                {
                    m_saveAsStream.Dispose();
                    m_saveAsStream = null;
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "Clean", CatFinish);
            }
        }

        /// <summary>
        /// With auditTrail false, the method opens nothing, so IsTrailing stays false and later
        /// hooks become no-ops. Otherwise it creates an empty audit file and a temp file whose root
        /// element is left open for entries.
        /// </summary>
        internal void BeforeNew(string batchPath, string batchFile, bool auditTrail)
        {
            Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "BeforeNew", CatEnter);
            try
            {
                // A second BeforeNew or BeforeOpen while a file is trailed is rejected before any
                // state is touched.
                if (null != m_stream)
                    throw new AuditTrailException(Resources.Exp_MultipleBatchFilesNotSupported);

                if (!auditTrail)
                    return;

                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Opening output stream", CatVerbose);

                m_path = GetAuditFilePath(batchPath, batchFile);
                // The results folder is created on demand. FileMode.CreateNew makes the call fail
                // when an audit file of that name already exists; the resulting IOException is
                // wrapped below with the path.
                if (!Directory.Exists(Path.GetDirectoryName(m_path)))
                    Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                // FileShare.Read lets CopyEntries and Load reopen this file by path for reading
                // while this handle stays open.
                m_stream = new FileStream(m_path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                // Marks the file as new, so Clean deletes it if the session ends before any save.
                m_created = true;

                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Opening temp stream", CatVerbose);

                // The root start tag is written but never closed here. AddEntry appends entries
                // under it, and Save closes it only when merging.
                m_tempPath = Path.GetTempFileName();
                m_tempStream = new FileStream(m_tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                m_tempWriter = new XmlTextWriter(m_tempStream, Encoding.UTF8);
                m_tempWriter.Formatting = Formatting.Indented;

                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Preparing temp xml", CatVerbose);

                m_tempWriter.WriteStartDocument();
                m_tempWriter.WriteStartElement(Tag_Root);
                // Both flushes push the XML declaration and root tag to disk, because CopyEntries
                // later reads the temp file by path, not through this writer.
                m_tempWriter.Flush();
                m_tempStream.Flush();
            }
            catch (IOException exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                // IO and access failures are wrapped in AuditTrailException with the audit path;
                // any other exception is traced and rethrown unchanged.
                throw new AuditTrailException(string.Format(Resources.Exp_AuditTrailFileCreateError, m_path), exc);
            }
            catch (UnauthorizedAccessException exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                throw new AuditTrailException(string.Format(Resources.Exp_AuditTrailFileCreateError, m_path), exc);
            }
            catch (Exception exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "BeforeNew", CatFinish);
            }
        }
        /// <summary>
        /// A failed new-batch operation undoes everything BeforeNew created; on success the state
        /// is kept for the session.
        /// </summary>
        internal void AfterNew(Exception exception)
        {
            Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "AfterNew", CatEnter);
            try
            {
                if (null != exception)
                    Clean();
            }
            finally
            {
                Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "AfterNew", CatFinish);
            }
        }

        /// <summary>
        /// Validates an existing audit file before trailing it. FileMode.Open requires the file to
        /// exist, so a missing file becomes a FileNotFoundException, which is wrapped as a load
        /// error.
        /// </summary>
        internal void BeforeOpen(string batchPath, string batchFile, bool isReadOnly, string batchHashCode, int schemaVersion)
        {
            Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "BeforeOpen", CatEnter);
            try
            {
                if (null != m_stream)
                    throw new AuditTrailException(Resources.Exp_MultipleBatchFilesNotSupported);

                // Clears the new-file mark so Clean never deletes an audit file that already
                // existed.
                m_created = false;
                m_path = GetAuditFilePath(batchPath, batchFile);

                using (Stream inStream = new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The file hash is checked before any parsing. The AuditTrailException thrown
                    // on a mismatch is not caught below, so it reaches the caller as is.
                    if (!XmlHashWriter.CheckHashCode(inStream, Tag_HashCode))
                        throw new AuditTrailException(Resources.Exp_AuditTrailHashError);

                    using (XmlTextReader reader = new XmlTextReader(inStream))
                    {
                        // No resolver, so the reader fetches no external DTDs or entities.
                        reader.XmlResolver = null;
                        if (!reader.ReadToDescendant(Tag_Root))
                            throw new AuditTrailException(Resources.Exp_AuditTrailFileLoadError);

                        // A missing attribute and a null argument both become empty strings, so
                        // two absent codes compare equal.
                        string hashCode = reader.GetAttribute(Tag_BatchHashCode);
                        if (null == hashCode)
                            hashCode = string.Empty;
                        if (null == batchHashCode)
                            batchHashCode = string.Empty;

                        // When the codes differ, the open fails if the stored code is non-empty or
                        // schemaVersion exceeds 65553. For example, stored "" against batch "ABC"
                        // passes at schemaVersion 65553 and fails at 65554, while stored "XYZ"
                        // against "ABC" fails at any version.
                        if (String.Compare(hashCode, batchHashCode, StringComparison.InvariantCulture) != 0)
                            if (schemaVersion > 65553 || !String.IsNullOrEmpty(hashCode))
                                throw new AuditTrailException(Resources.Exp_AudiTrailBatchHashError);
                    }
                }

                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Opening output stream", CatVerbose);

                // Read-only opens take Read access and allow other readers and writers; otherwise
                // the handle takes ReadWrite access and allows only readers while it is held.
                m_stream = new FileStream(m_path, FileMode.Open,
                    isReadOnly ? FileAccess.Read : FileAccess.ReadWrite,
                    isReadOnly ? FileShare.ReadWrite : FileShare.Read);

                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Opening temp stream", CatVerbose);

                // The temp file is prepared the same way as in BeforeNew, in read-only mode as
                // well, so entries can still be recorded.
                m_tempPath = Path.GetTempFileName();
                m_tempStream = new FileStream(m_tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                m_tempWriter = new XmlTextWriter(m_tempStream, Encoding.UTF8);
                m_tempWriter.Formatting = Formatting.Indented;

                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Preparing temp xml", CatVerbose);

                m_tempWriter.WriteStartDocument();
                m_tempWriter.WriteStartElement(Tag_Root);
                m_tempWriter.Flush();
                m_tempStream.Flush();
            }
            catch (IOException exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                // IO, access and XML errors all become the same generic load error; other
                // exceptions, including the hash errors above, pass through untouched.
                throw new AuditTrailException(Resources.Exp_AuditTrailFileLoadError, exc);
            }
            catch (UnauthorizedAccessException exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                throw new AuditTrailException(Resources.Exp_AuditTrailFileLoadError, exc);
            }
            catch (XmlException exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                throw new AuditTrailException(Resources.Exp_AuditTrailFileLoadError, exc);
            }
            finally
            {
                Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "BeforeOpen", CatFinish);
            }
        }

        /// <summary>
        /// After a successful batch save while trailing, merges the session entries into the audit
        /// file at the current path.
        /// </summary>
        internal void AfterSave(Exception exception)
        {
            Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "AfterSave", CatEnter);
            try
            {
                if (null != exception)
                    return;

                if (null == m_stream)
                {
                    Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Not tailing", CatVerbose);
                    return;
                }

                // Cleared before Save runs, so even if the merge throws, Clean will no longer
                // delete the file.
                m_created = false;

                string targetBatchFilePath = GetBatchFilePath(m_path);

                Save(targetBatchFilePath, m_path, m_stream);
            }
            finally
            {
                Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "AfterSave", CatFinish);
            }
        }

        /// <summary>
        /// Reserves the audit file for the target batch before the batch is written under its new
        /// name. It does nothing when not trailing. Unlike BeforeNew it creates no folder, so a
        /// missing folder surfaces as a wrapped IOException.
        /// </summary>
        internal void BeforeSaveAs(string batchPath, string batchFile)
        {
            Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "BeforeSaveAs", CatEnter);
            try
            {
                if (null == m_stream)
                {
                    Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Not trailing", CatVerbose);
                    return;
                }

                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Opening output stream", CatVerbose);

                m_saveAsPath = GetAuditFilePath(batchPath, batchFile);
                m_saveAsStream = new FileStream(m_saveAsPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
            }
            catch (IOException exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                throw new AuditTrailException(string.Format(Resources.Exp_AuditTrailFileCreateError, m_saveAsPath), exc);
            }
            catch (UnauthorizedAccessException exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                throw new AuditTrailException(string.Format(Resources.Exp_AuditTrailFileCreateError, m_saveAsPath), exc);
            }
            catch (Exception exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "BeforeSaveAs", CatFinish);
            }
        }

        /// <summary>
        /// Completes or rolls back a save-as. On success the reserved file receives the full
        /// history and becomes the trailed file; on failure it is removed, and the old file stays
        /// current.
        /// </summary>
        internal void AfterSaveAs(Exception exception)
        {
            Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "AfterSaveAs", CatEnter);
            try
            {
                if (null == m_stream)
                {
                    Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Not trailing", CatVerbose);
                    return;
                }

                // The batch save-as failed, so only the reserved file is dropped; the old audit
                // file keeps being trailed.
                if (null != exception)
                {
                    CleanSaveAs();
                    return;
                }

                try
                {
                    // Existing entries are read from the old file at m_path but written into the
                    // reserved stream, so the new file gets the old history plus this session's
                    // entries.
                    string targetBatchFilePath = GetBatchFilePath(m_saveAsPath);
                    Save(targetBatchFilePath, m_path, m_saveAsStream);

                    if (null != m_stream)
                    {
                        m_stream.Dispose();
                        m_stream = null;
                    }
                    if (m_created && !string.IsNullOrEmpty(m_path))
                        // m_path will be overwritten soon
                        TryDeleteFile(m_path);
                    m_path = null;
                    m_created = false;

                    // The reserved file becomes current. m_created is already false, so Clean will
                    // keep it.
                    m_path = m_saveAsPath;
                    m_stream = m_saveAsStream;

                    m_saveAsPath = null;
                    m_saveAsStream = null;
                }
                catch (Exception exc)
                {
                    // Any failure during the merge or swap removes the reserved file before
                    // rethrowing.
                    Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                    CleanSaveAs();
                    throw;
                }
            }
            finally
            {
                Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "AfterSaveAs", CatFinish);
            }
        }

        /// <summary>
        /// Cleans all changes this obect introduced into the file system since the last call to 'Clean'.
        /// </summary>
        private void CleanSaveAs()
        {
            // The stream is disposed before deletion because an open handle would make the delete
            // fail.
            if (null != m_saveAsStream)
            {
                m_saveAsStream.Dispose();
                m_saveAsStream = null;
            }
            if (!string.IsNullOrEmpty(m_saveAsPath) && File.Exists(m_saveAsPath))
                TryDeleteFile(m_saveAsPath);
            m_saveAsPath = null;
        }

        /// <summary>
        /// Builds the merged audit document in order. It reads the batch hash code, closes the temp
        /// root, and writes root attributes and old then session entries through the hash writer
        /// into a separate file. It then replaces outStream's contents with that file and resets
        /// the temp file for further entries.
        /// </summary>
        private void Save(string targetBatchFilePath, string currentAuditTrailFile, Stream outStream)
        {
            Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "Save", CatEnter);
            try
            {

                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Reading batch hash code", CatVerbose);

                // read batch hash code

                bool hashCodeFound = false;
                string hashCode = null;
                int fileVersion = 0, fileType = 0, schemaVersion = 0, numSubFiles = 0;
                byte[] hashBytes = null;
                // Tries the binary batch header first; only when ReadFileHeader returns true are
                // its hash bytes turned into the hash string.
                using (Stream batchStream = new FileStream(targetBatchFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (BinaryReader reader = new BinaryReader(batchStream))
                {
                    if (BinaryBatch.ReadFileHeader(ref fileVersion, ref fileType, ref schemaVersion, ref numSubFiles, ref hashBytes, reader))
                    {
                        hashCode = XmlHashWriter.BytesToString(hashBytes);
                        hashCodeFound = true;
                    }
                }
                // Falls back to reading the target as an XML batch. If the QuantitationDataSet
                // element is absent, the reader is not on an element, and hashCode stays null.
                if (!hashCodeFound)
                {
                    using (Stream batchStream = new FileStream(targetBatchFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (XmlTextReader reader = new XmlTextReader(batchStream))
                    {
                        reader.XmlResolver = null;
                        reader.ReadToDescendant(Tag_QuantitationDataSet);
                        hashCode = reader.GetAttribute("HashCode");
                        hashCodeFound = true;
                    }
                }

                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Finishing temp xml", CatVerbose);

                // Closing the temp root makes the temp file a complete document, and the flushes
                // let CopyEntries read all of it by path.
                m_tempWriter.WriteEndElement();
                m_tempWriter.WriteEndDocument();
                m_tempWriter.Flush();
                m_tempStream.Flush();

                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Opening save-temp file", CatVerbose);

                // A separate file is needed because CopyEntries reads the current audit file by
                // path while the merged document is built. Writing straight into outStream, which
                // may be that same file, would overwrite entries before they were read.
                string saveTempPath = Path.GetTempFileName();
                using (Stream saveTempStream = new FileStream(saveTempPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Creating hash writer", CatVerbose);
                    using (XmlHashWriter hashWriter = new XmlHashWriter(saveTempStream, Encoding.UTF8, Tag_HashCode))
                    {
                        hashWriter.Formatting = Formatting.Indented;
                        hashWriter.WriteStartDocument();
                        hashWriter.WriteStartElement(Tag_Root);

                        // The version attribute is the assembly version of this code, not a value
                        // from the batch.
                        hashWriter.WriteAttributeString(Tag_Version, GetType().Assembly.GetName().Version.ToString());
                        hashWriter.WriteAttributeString(Tag_BatchHashCode, hashCode);

                        Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Copying existing entries", CatVerbose);
                        // Older entries come first and this session's entries after them, so the
                        // file grows in append order.
                        CopyEntries(currentAuditTrailFile, hashWriter);

                        Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Copying current session entries", CatVerbose);
                        CopyEntries(m_tempPath, hashWriter);

                        Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Finishing save-temp file", CatVerbose);
                        hashWriter.WriteEndElement();
                        hashWriter.WriteEndDocument();
                        hashWriter.Flush();
                        // The hash is computed only after the whole document is written and
                        // flushed; BeforeOpen later checks it under the same attribute name.
                        hashWriter.ComputeAndWriteHash();

                        Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Copying save-temp file to output file", CatVerbose);
                        // CopyStreams truncates outStream first, so the audit file is replaced
                        // wholesale by the merged document.
                        CopyStreams(saveTempStream, outStream);
                    }
                }
                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Deleting save-temp file", CatVerbose);
                TryDeleteFile(saveTempPath);

                // reset temp
                Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Resetting temp file", CatVerbose);

                // Truncating the temp file drops the entries just merged, so the next save does
                // not write them twice; the reopened root accepts new entries.
                m_tempStream.SetLength(0);
                m_tempWriter.WriteStartDocument();
                m_tempWriter.WriteStartElement(Tag_Root);
                m_tempWriter.Flush();
                m_tempStream.Flush();
            }
            catch (Exception exc)
            {
                Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                throw;
            }
            finally
            {
                Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "Save", CatFinish);
            }
        }

        /// <summary>
        /// After a successful close, releases all streams and deletes the temp file and any
        /// never-saved new audit file. After a failed close, all state is kept.
        /// </summary>
        internal void AfterClose(Exception exception)
        {
            Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "AfterClose", CatEnter);
            try
            {
                if (null == exception)
                    Clean();
            }
            finally
            {
                Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "AfterClose", CatFinish);
            }
        }

        #region Utilities

        /// <summary>
        /// Rewinds the source, truncates the target and copies in 1024-byte chunks. Both positions
        /// end at their stream's end, so callers that keep using the source must restore its
        /// position.
        /// </summary>
        private static void CopyStreams(Stream from, Stream to)
        {
            from.Position = 0;
            to.SetLength(0);

            byte[] buf = new byte[1024];
            // The loop ends when Read returns 0, which marks the end of the source.
            for (int i = 0; 0 < (i = from.Read(buf, 0, buf.Length)); )
                to.Write(buf, 0, i);

            to.Flush();
        }

        /// <summary>
        /// Copies every sibling Entry element of a file into the writer. Files of zero length are
        /// skipped, for example a new audit file from BeforeNew that has never been saved.
        /// </summary>
        private static void CopyEntries(string file, XmlWriter writer)
        {
            Entry entry = new Entry();
            using (Stream inStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (0 < inStream.Length)
                {
                    using (XmlReader entryReader = new XmlTextReader(inStream) { XmlResolver = null })
                    {
                        // Each entry is written as soon as it is read; the loop stops at the first
                        // point where no further sibling Entry follows.
                        if (entryReader.ReadToFollowing(Tag_Entry))
                            do
                            {
                                entry.ReadXml(entryReader);
                                entry.WriteXml(writer);
                            } while (entryReader.ReadToNextSibling(Tag_Entry));
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Does nothing unless a temp writer exists, meaning trailing is active. The flushes put
        /// each entry on disk at once, so Load and CopyEntries see it.
        /// </summary>
        internal void AddEntry(string user, IComplianceLightCommand command, Exception exception, string reason)
        {
            if (null == m_tempWriter)
                return;

            Entry entry = new Entry(user, command, reason, exception);
            entry.WriteXml(m_tempWriter);
            m_tempWriter.Flush();
            m_tempStream.Flush();
        }

        internal void AddUserValidationEntry(string user, bool validated)
        {
            if (null == m_tempWriter)
                return;

            // Validation entries carry the fixed name "ValidateUser", use the validation result as
            // succeeded, and leave reason, comment and error fields empty.
            Entry entry = new Entry("ValidateUser", user, Resources.Action_ValidateUser, null, null, validated, null, null);
            entry.WriteXml(m_tempWriter);
            m_tempWriter.Flush();
            m_tempStream.Flush();
        }

        /// <summary>
        /// New rows get IDs continuing from the highest existing ID. For example, rows with IDs 3
        /// and 7 make the next two entries 8 and 9; an empty dataset starts at 1. isInSession marks
        /// whether rows came from the current session.
        /// </summary>
        public void Load(Stream stream, AuditTrailDataSet dataset, bool isInSession)
        {
            int id = 0;
            for (int i = 0; i < dataset.Entry.Count; ++i)
            {
                AuditTrailDataSet.EntryRow row = dataset.Entry[i];
                if (row.ID > id)
                    id = row.ID;
            }

            Entry entry = new Entry();
            using (XmlReader entryReader = new XmlTextReader(stream) { XmlResolver = null })
            {
                if (entryReader.ReadToFollowing(Tag_Entry))
                    do
                    {
                        entry.ReadXml(entryReader);
                        ++id;
                        dataset.Entry.AddEntryRow(id, entry.Name, entry.User, entry.Time, entry.Action, entry.Reason, entry.Comment, entry.Succeeded, entry.Message, entry.Exception, isInSession);
                    } while (entryReader.ReadToNextSibling(Tag_Entry));
            }
        }
        /// <summary>
        /// Fills the dataset with the saved entries, marked not in session, then with the current
        /// session's entries, marked in session. An unsaved new audit file is empty and is skipped.
        /// </summary>
        internal void Load(AuditTrailDataSet dataset)
        {
            using (Stream inStream = new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (0 < inStream.Length)
                    Load(inStream, dataset, false);
            }

            using (MemoryStream inMemoryStream = new MemoryStream())
            {
                m_tempWriter.Flush();
                m_tempStream.Flush();

                // CopyStreams moves the temp stream's position, so it is restored for the temp
                // writer to keep appending where it was.
                long position = m_tempStream.Position;
                CopyStreams(m_tempStream, inMemoryStream);
                m_tempStream.Position = position;

                // write end tag
                using (StreamWriter endWriter = new StreamWriter(inMemoryStream, Encoding.UTF8))
                {
                    // The temp root is still open, so a close is appended to the in-memory copy.
                    // If entries were written, the last byte is the '>' of the last Entry, and a
                    // full end tag follows. With no entries, the root start tag still lacks its
                    // '>', and "/>" turns it into an empty element.
                    inMemoryStream.Position = inMemoryStream.Length - 1;
                    int ch = inMemoryStream.ReadByte();
                    if ('>' == ch)
                        endWriter.WriteLine("</" + Tag_Root + ">");
                    else
                        endWriter.WriteLine("/>");

                    endWriter.Flush();
                    inMemoryStream.Flush();
                    inMemoryStream.Position = 0;

                    Load(inMemoryStream, dataset, true);
                }
            }
        }

        /// <summary>
        /// Replaces the session temp file with one rebuilt from the dataset's in-session rows, so
        /// the next save merges the dataset's version of them. Rows loaded from disk are left out
        /// because the audit file already holds them. The root is left open, as BeforeNew leaves
        /// it.
        /// </summary>
        internal void Save(AuditTrailDataSet dataset)
        {
            string tempPath = Path.GetTempFileName();
            Stream tempStream = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            XmlTextWriter tempWriter = new XmlTextWriter(tempStream, Encoding.UTF8);
            tempWriter.Formatting = Formatting.Indented;

            Trace.WriteLineIf(ComplianceTrace.TraceVerbose, "Preparing temp xml", CatVerbose);

            tempWriter.WriteStartDocument();
            tempWriter.WriteStartElement(Tag_Root);
            for (int i = 0; i < dataset.Entry.Count; ++i)
            {
                if (dataset.Entry[i].InSession)
                {
                    Entry entry = new Entry(dataset.Entry[i]);
                    entry.WriteXml(tempWriter);
                }
            }

            tempWriter.Flush();
            tempStream.Flush();
            // The old temp writer and stream are closed before the old temp file is deleted; the
            // new file, stream and writer then take their place.
            m_tempWriter.Close();
            m_tempWriter = null;
            m_tempStream.Dispose();
            m_tempStream = null;
            TryDeleteFile(m_tempPath);
            m_tempPath = tempPath;
            m_tempStream = tempStream;
            m_tempWriter = tempWriter;
        }

        /// <summary>
        /// Delete failures caused by IO or access problems are only traced, so a leftover file
        /// never fails the caller; other exceptions are rethrown.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "TryDeleteFile", CatEnter);
            try
            {
                try
                {
                    File.Delete(path);
                }
                catch (IOException exc)
                {
                    Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                }
                catch (UnauthorizedAccessException exc)
                {
                    Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                }
                catch (Exception exc)
                {
                    Trace.WriteLineIf(ComplianceTrace.TraceError, exc, CatError);
                    throw;
                }
            }
            finally
            {
                Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "TryDeleteFile", CatFinish);
            }
        }

        /// <summary>
        /// Strips one known batch suffix and adds the audit suffix inside the results folder. For
        /// example, batchPath C:\Data with batchFile run1.batch.bin gives C:\Data, the
        /// QuantResultsDir subfolder, then run1.audit.xml, made absolute. Only the file name part
        /// of batchFile is used.
        /// </summary>
        private static string GetAuditFilePath(string batchPath, string batchFile)
        {
            string fileName = Path.GetFileName(batchFile);
            if (fileName.EndsWith(BatchExtensionXml, StringComparison.InvariantCultureIgnoreCase))
                fileName = fileName.Substring(0, fileName.Length - BatchExtensionXml.Length);
            if (fileName.EndsWith(BatchExtensionBin, StringComparison.InvariantCultureIgnoreCase))
                fileName = fileName.Substring(0, fileName.Length - BatchExtensionBin.Length);
            fileName += FileExtention;
            string path = Path.Combine(batchPath, BatchDataSet.QuantResultsDir);
            path = Path.Combine(path, fileName);
            path = Path.GetFullPath(path);
            return path;
        }

        /// <summary>
        /// Reverses GetAuditFilePath within the same folder: run1.audit.xml becomes run1.batch.bin.
        /// The binary suffix is used whatever format the batch had.
        /// </summary>
        private static string GetBatchFilePath(string auditFilePath)
        {
            string directory = Path.GetDirectoryName(auditFilePath);
            string fileName = Path.GetFileName(auditFilePath);
            if (fileName.EndsWith(FileExtention, StringComparison.InvariantCultureIgnoreCase))
                fileName = fileName.Substring(0, fileName.Length - FileExtention.Length);
            fileName += BatchExtensionBin;
            return Path.Combine(directory, fileName);
        }

        /// <summary>
        /// True only while an audit file created by BeforeNew has not yet been saved; it tells
        /// Clean and AfterSaveAs to delete that file.
        /// </summary>
        private bool m_created;
        private string m_path;
        /// <summary>
        /// The open audit file; non-null means trailing is active.
        /// </summary>
        private Stream m_stream;
        /// <summary>
        /// Session temp file, its stream and its writer; all three are created, replaced and
        /// released together.
        /// </summary>
        private string m_tempPath;
        private Stream m_tempStream;
        private XmlTextWriter m_tempWriter;
        /// <summary>
        /// Set only between BeforeSaveAs and AfterSaveAs, holding the reserved audit file for the
        /// new batch name.
        /// </summary>
        private string m_saveAsPath;
        private Stream m_saveAsStream;
    }
}
