/*
 * Drives the Windows shell progress dialog through COM. CProgressDialog names the class to create
 * and IProgressDialog maps its methods. Each ProgressDialog creates one dialog object when it is
 * constructed and forwards title, line, percent and cancel queries to that object. ShowDialog
 * starts the dialog with the combined flags, and CloseDialog stops it.
 */
using System;
using System.Runtime.InteropServices;

namespace elneVik.ProgressDialog
{
    /// <summary>
    /// The Windows shell's progress dialog. Every slot up to SetLine is declared, in vtable order.
    /// </summary>
    [ComImport]
    [Guid("EBBC7C04-315E-11D2-B62F-006097DF5BD4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IProgressDialog
    {
        void StartProgressDialog(IntPtr hwndParent, [MarshalAs(UnmanagedType.IUnknown)] object punkEnableModless, uint dwFlags, IntPtr pvReserved);
        void StopProgressDialog();
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pwzTitle);
        void SetAnimation(IntPtr hInstAnimation, uint idAnimation);
        /// <summary>
        /// PreserveSig hands back the native BOOL as the result; without it the runtime would treat
        /// the return value as an HRESULT.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool HasUserCancelled();
        void SetProgress(uint dwCompleted, uint dwTotal);
        void SetProgress64(ulong ullCompleted, ulong ullTotal);
        void SetLine(uint dwLineNum, [MarshalAs(UnmanagedType.LPWStr)] string pwzString, [MarshalAs(UnmanagedType.Bool)] bool fCompactPath, IntPtr pvReserved);
    }

    [ComImport]
    [Guid("F8383852-FCD3-11D1-A6B9-006097DF5BD4")]
    [ClassInterface(ClassInterfaceType.None)]
    internal class CProgressDialog
    {
    }

    /// <summary>
    /// A progress dialog over the owner's window, with a title, three lines and a percent.
    /// </summary>
    public class ProgressDialog
    {
        /// <summary>
        /// Flag bits that ShowDialog ORs together before passing them to StartProgressDialog.
        /// </summary>
        public enum PROGDLG : uint
        {
            Modal = 0x1,
            AutoTime = 0x2,
            NoMinimize = 0x8
        }

        /// <summary>
        /// Creating the coclass and casting it to the interface gives the COM object, which is made
        /// once per ProgressDialog and reused by every call.
        /// </summary>
        IProgressDialog m_Dialog = (IProgressDialog)new CProgressDialog();
        IntPtr m_Parent;
        /// <summary>
        /// Holds the last percent set, so the getter need not ask the native dialog.
        /// </summary>
        uint m_Value = 0;

        public ProgressDialog(IntPtr parent)
        {
            m_Parent = parent;
        }

        public string Title
        {
            set { m_Dialog.SetTitle(value); }
        }

        public string Line1
        {
            set { m_Dialog.SetLine(1, value, false, IntPtr.Zero); }
        }

        public string Line2
        {
            set { m_Dialog.SetLine(2, value, false, IntPtr.Zero); }
        }

        public string Line3
        {
            set { m_Dialog.SetLine(3, value, false, IntPtr.Zero); }
        }

        /// <summary>
        /// Percent done.
        /// </summary>
        public uint Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                // The total is fixed at 100, so Value is read as a percent: setting 42 shows 42 of
                // 100.
                m_Dialog.SetProgress(value, 100);
            }
        }

        public bool HasUserCancelled
        {
            get { return m_Dialog.HasUserCancelled(); }
        }

        public void ShowDialog(PROGDLG[] flags)
        {
            uint combined = 0;
            // For example, Modal and NoMinimize give 0x1 | 0x8 = 0x9; an empty array gives 0.
            foreach (PROGDLG flag in flags)
                combined |= (uint)flag;
            m_Dialog.StartProgressDialog(m_Parent, null, combined, IntPtr.Zero);
        }

        public void CloseDialog()
        {
            m_Dialog.StopProgressDialog();
        }
    }
}
