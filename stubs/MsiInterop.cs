// Stand-in for msi.dll, the Windows Installer API, which this machine lacks. It holds only the
// calls that BrandingTool makes and hands their work to libmsi, the Windows Installer database
// engine of Debian's package libmsi0. Each handle is a small number, as with msi.dll, mapped to
// its libmsi object.
using System;

namespace WindowsInstaller
{
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    public enum MsiError : uint
    {
        NoError = 0,
        InvalidHandle = 6,
        OpenFailed = 110,
        MoreData = 234,
        NoMoreItems = 259,
        BadQuerySyntax = 1615,
        FunctionFailed = 1627
    }

    public static class MsiInterop
    {
        private const string LibMsi = "libmsi.so.0";
        private const uint LIBMSI_DB_FLAGS_READONLY = 1;
        private const uint LIBMSI_DB_FLAGS_TRANSACT = 4;
        private static Dictionary<IntPtr, IntPtr> g_handles = new Dictionary<IntPtr, IntPtr>();
        private static int g_lastHandle = 0;

        [DllImport(LibMsi)]
        private static extern IntPtr libmsi_database_new(string path, uint flags, string persist, out IntPtr error);
        [DllImport(LibMsi)]
        private static extern int libmsi_database_commit(IntPtr db, out IntPtr error);
        [DllImport(LibMsi)]
        private static extern IntPtr libmsi_query_new(IntPtr db, string sql, out IntPtr error);
        [DllImport(LibMsi)]
        private static extern int libmsi_query_execute(IntPtr query, IntPtr record, out IntPtr error);
        [DllImport(LibMsi)]
        private static extern IntPtr libmsi_query_fetch(IntPtr query, out IntPtr error);
        [DllImport(LibMsi)]
        private static extern int libmsi_query_close(IntPtr query, out IntPtr error);
        [DllImport(LibMsi)]
        private static extern int libmsi_record_get_int(IntPtr record, uint field);
        [DllImport(LibMsi)]
        private static extern IntPtr libmsi_record_get_string(IntPtr record, uint field);
        [DllImport("libgobject-2.0.so.0")]
        private static extern void g_object_unref(IntPtr obj);
        [DllImport("libglib-2.0.so.0")]
        private static extern void g_free(IntPtr mem);
        [DllImport("libglib-2.0.so.0")]
        private static extern void g_error_free(IntPtr error);

        // szPersist: MSIDBOPEN_READONLY (0) or MSIDBOPEN_TRANSACT (1), committed into the same file
        public static MsiError MsiOpenDatabase(string szDatabasePath, IntPtr szPersist, out IntPtr phDatabase)
        {
            IntPtr error;
            // Any nonzero szPersist opens the file transacted here, including MSIDBOPEN_DIRECT,
            // MSIDBOPEN_CREATE or a pointer to an output path. msi.dll would instead write
            // directly, create a new database, or commit to that other path.
            uint flags = szPersist == IntPtr.Zero ? LIBMSI_DB_FLAGS_READONLY : LIBMSI_DB_FLAGS_TRANSACT;
            return NewHandle(libmsi_database_new(szDatabasePath, flags, null, out error), error, MsiError.OpenFailed, out phDatabase);
        }

        public static MsiError MsiDatabaseOpenView(IntPtr hDatabase, string szQuery, out IntPtr phView)
        {
            IntPtr error;
            IntPtr db = Lookup(hDatabase);
            if (db == IntPtr.Zero)
            {
                phView = IntPtr.Zero;
                return MsiError.InvalidHandle;
            }
            // Every failure of libmsi_query_new is reported as BadQuerySyntax, whereas msi.dll
            // keeps that code for malformed SQL and returns FunctionFailed for other failures.
            return NewHandle(libmsi_query_new(db, szQuery, out error), error, MsiError.BadQuerySyntax, out phView);
        }

        // hRecord: only IntPtr.Zero, no parameters, is passed
        public static MsiError MsiViewExecute(IntPtr hView, IntPtr hRecord)
        {
            IntPtr error;
            IntPtr query = Lookup(hView);
            if (query == IntPtr.Zero)
            {
                return MsiError.InvalidHandle;
            }
            // hRecord is ignored and no parameters are bound. msi.dll would fill the query's ?
            // markers from that record's fields.
            return Result(libmsi_query_execute(query, IntPtr.Zero, out error), error);
        }

        public static MsiError MsiViewFetch(IntPtr hView, ref IntPtr phRecord)
        {
            IntPtr error;
            IntPtr query = Lookup(hView);
            if (query == IntPtr.Zero)
            {
                return MsiError.InvalidHandle;
            }
            IntPtr record = libmsi_query_fetch(query, out error);
            if (record == IntPtr.Zero && error == IntPtr.Zero)
            {
                return MsiError.NoMoreItems;
            }
            return NewHandle(record, error, MsiError.FunctionFailed, out phRecord);
        }

        public static int MsiRecordGetInteger(IntPtr hRecord, uint iField)
        {
            IntPtr record = Lookup(hRecord);
            return record == IntPtr.Zero ? int.MinValue : libmsi_record_get_int(record, iField);
        }

        // As msi.dll does, writes the value and a '\0' into the characters of szValueBuf itself.
        public static unsafe MsiError MsiRecordGetString(IntPtr hRecord, uint iField, string szValueBuf, ref uint pcchValueBuf)
        {
            IntPtr record = Lookup(hRecord);
            if (record == IntPtr.Zero)
            {
                return MsiError.InvalidHandle;
            }
            IntPtr utf8 = libmsi_record_get_string(record, iField);
            string value = utf8 == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(utf8); // Mono's Ansi is UTF-8
            g_free(utf8);

            bool fits = value.Length < pcchValueBuf;
            pcchValueBuf = (uint)value.Length;
            if (!fits)
            {
                return MsiError.MoreData;
            }
            fixed (char* buffer = szValueBuf)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    buffer[i] = value[i];
                }
                buffer[value.Length] = '\0';
            }
            return MsiError.NoError;
        }

        public static MsiError MsiViewClose(IntPtr hView)
        {
            IntPtr error;
            IntPtr query = Lookup(hView);
            if (query == IntPtr.Zero)
            {
                return MsiError.InvalidHandle;
            }
            return Result(libmsi_query_close(query, out error), error);
        }

        public static MsiError MsiDatabaseCommit(IntPtr hDatabase)
        {
            IntPtr error;
            IntPtr db = Lookup(hDatabase);
            if (db == IntPtr.Zero)
            {
                return MsiError.InvalidHandle;
            }
            return Result(libmsi_database_commit(db, out error), error);
        }

        // Drops the handle and its object.
        public static MsiError MsiCloseHandle(IntPtr hAny)
        {
            IntPtr obj = Lookup(hAny);
            if (obj == IntPtr.Zero)
            {
                return MsiError.InvalidHandle;
            }
            g_handles.Remove(hAny);
            g_object_unref(obj);
            return MsiError.NoError;
        }

        private static IntPtr Lookup(IntPtr handle)
        {
            IntPtr obj;
            return g_handles.TryGetValue(handle, out obj) ? obj : IntPtr.Zero;
        }

        private static MsiError NewHandle(IntPtr obj, IntPtr error, MsiError failure, out IntPtr handle)
        {
            handle = IntPtr.Zero;
            if (obj == IntPtr.Zero)
            {
                return Result(0, error, failure);
            }
            handle = (IntPtr)(++g_lastHandle);
            g_handles[handle] = obj;
            return MsiError.NoError;
        }

        private static MsiError Result(int ok, IntPtr error, MsiError failure = MsiError.FunctionFailed)
        {
            if (error != IntPtr.Zero)
            {
                g_error_free(error);
            }
            return ok != 0 ? MsiError.NoError : failure;
        }
    }
}
