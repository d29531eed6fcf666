/*
 * Shows a native Windows task dialog built from a managed description of its text, icon, options
 * and buttons, then runs the action of the button the user picked. Callers fill TaskDialog's
 * properties and button lists and call Show. Show snapshots the lists and has GetConfig turn
 * everything into a TASKDIALOGCONFIG, with an unmanaged array for custom buttons. It then calls
 * TaskDialogIndirect, maps the returned ID back to a button object and frees the array. GetConfig
 * also records which IDs need a shield icon, and the CREATED callback reads that set while the
 * dialog is being shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.UI {

	/// <summary>
	/// GetConfig reads both flags: IsDefault makes the button the dialog's initial default, and
	/// ElevationRequired puts its ID in the set that gets a shield icon when the dialog is created.
	/// </summary>
	abstract class TaskDialogButton {
		public bool IsDefault { get; set; }
		public bool ElevationRequired { get; set; }
		protected TaskDialogButton() { }
	}

	class TaskDialogStandardButton : TaskDialogButton {
		public TaskDialogStandardButton (TaskDialogStandardButtonType buttonType)
			: this (buttonType, null) { }
		/// <summary>
		/// Action runs after the dialog closes, and only if the returned ID equals this button's
		/// numeric type; a null action means nothing runs.
		/// </summary>
		public TaskDialogStandardButton (TaskDialogStandardButtonType buttonType, Action<TaskDialogResult> action) {
			ButtonType = buttonType;
			Action = action;
		}
		public TaskDialogStandardButtonType ButtonType { get; set; }
		public Action<TaskDialogResult> Action { get; set; }
	}

	class TaskDialogCustomButton : TaskDialogButton {
		public TaskDialogCustomButton (string text) : this (text, null) { }
		/// <summary>
		/// Text becomes the native button label, while the button's position in CustomButtons
		/// decides its ID.
		/// </summary>
		public TaskDialogCustomButton (string text, Action<TaskDialogResult> action) {
			Text = text;
			Action = action;
		}
		public string Text { get; set; }
		public Action<TaskDialogResult> Action { get; set; }
	}

	class TaskDialogResult {
		/// <summary>
		/// Only Show creates results, carrying the state of the verification checkbox at the moment
		/// the dialog closed.
		/// </summary>
		internal TaskDialogResult (bool verificationFlagChecked) {
			VerificationFlagChecked = verificationFlagChecked;
		}
		public bool VerificationFlagChecked { get; private set; }
	}

	// See http://msdn.microsoft.com/en-us/library/bb787473.aspx
	class TaskDialog {

		/// <summary>
		/// Custom IDs start here, above the IDs 1 to 8 that the standard-button map can produce, so
		/// Show tells the two kinds apart by comparing against this value.
		/// </summary>
		const int _firstCustomButtonID = 100;

		/// <summary>
		/// Filled by GetConfig and read in the CREATED callback. GetConfig clears it first, so it
		/// holds only the IDs of the current Show call.
		/// </summary>
		HashSet<int> _buttonIDsRequiringElevation = new HashSet<int> ();

		#region Public API

		public TaskDialog () {
			StandardButtons = new List<TaskDialogStandardButton> ();
			CustomButtons = new List<TaskDialogCustomButton> ();
		}

		public string MainInstruction { get; set; }

		public string Content { get; set; }

		/// <summary>
		/// Applied in the CREATED callback through SetWindowPos, not through a config flag.
		/// </summary>
		public bool AlwaysOnTop { get; set; }

		public string WindowTitle { get; set; }

		public bool CanCancel { get; set; }

		public TaskDialogStandardIconType StandardIcon { get; set; }

		/// <summary>
		/// Puts the icon number into the low 16 bits of a pointer, which is the integer-resource
		/// form; USE_HICON_MAIN is never set, so the dialog reads hMainIcon as such an identifier
		/// and not as a handle.
		/// </summary>
		static IntPtr MAKEINTRESOURCE (int value) => (IntPtr)(UInt16)value;

		/// <summary>
		/// DestroyStructure frees the native label strings that StructureToPtr allocated for each
		/// element, and then the block itself is freed.
		/// </summary>
		void FreeConfig (TASKDIALOGCONFIG config) {
			int elementSize = Marshal.SizeOf (typeof (TASKDIALOG_BUTTON));
			IntPtr elementPtr = config.pButtons;
			for (int i = 0; i < config.cButtons; ++i) {
				Marshal.DestroyStructure (elementPtr, typeof (TASKDIALOG_BUTTON));
				elementPtr = IntPtr.Add (elementPtr, elementSize);
			}
			Marshal.FreeHGlobal (config.pButtons);
			config.pButtons = IntPtr.Zero;
			config.cButtons = 0;
		}

		TASKDIALOGCONFIG GetConfig () {
			TASKDIALOGCONFIG config = new TASKDIALOGCONFIG ();
			try {

				// IDs are handed out in CustomButtons order, so three custom buttons get 100, 101
				// and 102.
				var nextButtonId = _firstCustomButtonID;
				_buttonIDsRequiringElevation.Clear ();

				config.cbSize = (uint)Marshal.SizeOf (typeof (TASKDIALOGCONFIG));
				config.pszMainInstruction = MainInstruction;
				config.pszContent = Content;
				config.pszWindowTitle = WindowTitle;
				// Only cancellation and hyperlinks are ever requested; with neither set, dwFlags
				// is 0.
				config.dwFlags =
					(CanCancel ? TDF.ALLOW_DIALOG_CANCELLATION : 0) |
					(EnableHyperlinks ? TDF.ENABLE_HYPERLINKS : 0);
				config.hMainIcon = MAKEINTRESOURCE ((int)StandardIcon);
				// The delegate travels inside config and is invoked by the native side while
				// TaskDialogIndirect runs.
				config.pfCallback = TaskDialogCallback;

				config.pszVerificationText = VerificationText;

				if (StandardButtons.Count > 0) {
					// Indexed by the numeric button type: positions 1, 2, 4, 6, 7 and 8 hold a
					// common-button flag, and the rest hold None and are skipped. The same index
					// serves as the button's ID, so a type with value 6 sets YES_BUTTON and uses 6
					// for default and elevation.
					var standardButtonMap = new[] {
						TDCBF.None,
						TDCBF.OK_BUTTON,
						TDCBF.CANCEL_BUTTON,
						TDCBF.None,
						TDCBF.RETRY_BUTTON,
						TDCBF.None,
						TDCBF.YES_BUTTON,
						TDCBF.NO_BUTTON,
						TDCBF.CLOSE_BUTTON,
						};
					foreach (var button in StandardButtons) {
						var buttonTypeIndex = (int)button.ButtonType;
						var standardButton = standardButtonMap[buttonTypeIndex];
						if (standardButton != TDCBF.None) {
							// Flags accumulate, so several standard buttons can appear; if more
							// than one is marked default, the last one in the list wins.
							config.dwCommonButtons |= standardButton;
							if (button.IsDefault)
								config.nDefaultButton = buttonTypeIndex;
							if (button.ElevationRequired)
								_buttonIDsRequiringElevation.Add (buttonTypeIndex);
						}
					}
				}

				if (CustomButtons.Count > 0) {

					var elementSize = Marshal.SizeOf (typeof (TASKDIALOG_BUTTON));
					// All TASKDIALOG_BUTTON elements sit back to back in this one block, which
					// FreeConfig releases after the dialog returns.
					config.pButtons = Marshal.AllocHGlobal (elementSize * CustomButtons.Count);
					config.cButtons = CustomButtons.Count;

					var elementPtr = config.pButtons;
					foreach (var b in CustomButtons) {
						var myButton = new TASKDIALOG_BUTTON () {
							nButtonID = nextButtonId++,
							pszButtonText = b.Text
						};
						// false because the block is fresh and holds no earlier strings to free.
						Marshal.StructureToPtr (myButton, elementPtr, false);
						elementPtr = IntPtr.Add (elementPtr, elementSize);

						// A default chosen among standard buttons takes precedence; among custom
						// buttons, the first one marked default wins.
						if (config.nDefaultButton == 0 && b.IsDefault)
							config.nDefaultButton = myButton.nButtonID;
						if (b.ElevationRequired)
							_buttonIDsRequiringElevation.Add (myButton.nButtonID);
					}
				}

				return config;

			} catch {
				// On failure the partly built button block is released before the exception
				// continues upward.
				FreeConfig (config);
				throw;
			}
		}

		public List<TaskDialogStandardButton> StandardButtons { get; set; }

		public List<TaskDialogCustomButton> CustomButtons { get; set; }

		public void Show () {
			// Snapshots are taken before GetConfig so that a returned ID can be used as an index
			// in the same order the IDs were assigned.
			var customButtonArray = CustomButtons.ToArray ();
			var standardButtonArray = StandardButtons.ToArray ();
			var config = GetConfig ();
			try {
				int buttonID, radioButtonID;
				bool verificationFlagChecked;
				// Blocks until the dialog closes; buttonID is the ID of the button that closed it.
				var result = TaskDialogIndirect (ref config, out buttonID, out radioButtonID, out verificationFlagChecked);
				// A negative HRESULT means failure and is rethrown as an exception, so no action
				// runs.
				if (result < 0)
					Marshal.ThrowExceptionForHR (result);

				var dialogResult = new TaskDialogResult (verificationFlagChecked);

				// For example, ID 101 selects customButtonArray[1], the second custom button.
				if (buttonID >= _firstCustomButtonID) {
					var button = customButtonArray[buttonID - _firstCustomButtonID];
					if (button.Action != null)
						button.Action (dialogResult);

				} else {
					// get standard button type for this action
					var button = standardButtonArray.FirstOrDefault (b => (int)b.ButtonType == buttonID);
					// An ID with no matching standard button in the list runs nothing.
					if (button != null && button.Action != null)
						button.Action (dialogResult);
				}

			} finally {
				// Runs even when the native call or an action throws, so the custom-button block
				// is released on every path out of the try.
				FreeConfig (config);
			}
		}

		#endregion

		/// <summary>
		/// Handles only the CREATED notification and returns 0 for every notification. At creation
		/// it makes the window topmost when AlwaysOnTop is set, keeping its place and size. Each
		/// recorded ID then gets the elevation-required state (lParam 1), so a shield appears
		/// beside that button.
		/// </summary>
		int TaskDialogCallback (IntPtr hwnd, TDN uNotification, IntPtr wParam, IntPtr lParam, IntPtr dwRefData) {
			int result = 0;
			switch (uNotification) {
				case TDN.CREATED:
					if (AlwaysOnTop)
						SetWindowPos (hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP.NOMOVE | SWP.NOSIZE);
					// show shield next to buttons where elevation is required
					foreach (var buttonID in _buttonIDsRequiringElevation)
						SendMessage (hwnd, (int)TDM.SET_BUTTON_ELEVATION_REQUIRED_STATE, (IntPtr)buttonID, (IntPtr)1);
					break;
			}
			return result;
		}

		#region Native Interop

		[DllImport ("user32.dll", CharSet = CharSet.Auto)]
		static extern IntPtr SendMessage (IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

		[DllImport ("user32.dll", SetLastError = true)]
		static extern bool SetWindowPos (IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SWP uFlags);

		/// <summary>
		/// Returns an HRESULT; the three out values carry the chosen button ID, the chosen radio
		/// button and the checkbox state.
		/// </summary>
		[DllImport ("comctl32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int TaskDialogIndirect (
			ref TASKDIALOGCONFIG pTaskConfig,
			out int pnButton,
			out int pnRadioButton,
			[MarshalAs (UnmanagedType.Bool)] out bool pfverificationFlagChecked);

		#endregion

		#region Native Constants

		/// <summary>
		/// Only HWND_TOPMOST is used, as the insert-after argument of SetWindowPos.
		/// </summary>
		static readonly IntPtr HWND_NOTOPMOST = new IntPtr (-2);
		static readonly IntPtr HWND_TOPMOST = new IntPtr (-1);
		static readonly IntPtr HWND_BOTTOM = new IntPtr (1);
		static readonly IntPtr HWND_TOP = new IntPtr (0);

		/// <summary>
		/// When set, a checkbox with this text is shown, and its final state reaches button actions
		/// through TaskDialogResult.
		/// </summary>
		public string VerificationText { get; set; }

		#endregion

		#region Native Types

		/// <summary>
		/// Adds ENABLE_HYPERLINKS to dwFlags in GetConfig.
		/// </summary>
		public bool EnableHyperlinks { get; set; }

		/// <summary>
		/// Signature of the notification callback; TaskDialogCallback matches it.
		/// </summary>
		delegate int TaskDialogCallbackProc (
			IntPtr hwnd,
			TDN uNotification,
			IntPtr wParam,
			IntPtr lParam,
			IntPtr dwRefData);

		/// <summary>
		/// Fields are marshaled in sequence and must keep exactly this order and these types,
		/// because the native side reads them by position; fields GetConfig never sets stay zero or
		/// null.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
		struct TASKDIALOGCONFIG {
			public uint cbSize;
			public IntPtr hwndParent;
			public IntPtr hInstance;
			[MarshalAs (UnmanagedType.I4)]
			public TDF dwFlags;
			[MarshalAs (UnmanagedType.I4)]
			public TDCBF dwCommonButtons;
			[MarshalAs (UnmanagedType.LPWStr)]
			public string pszWindowTitle;
			public IntPtr hMainIcon;
			[MarshalAs (UnmanagedType.LPWStr)]
			public string pszMainInstruction;
			[MarshalAs (UnmanagedType.LPWStr)]
			public string pszContent;
			public int cButtons;
			public IntPtr pButtons;
			public int nDefaultButton;
			public uint cRadioButtons;
			public IntPtr pRadioButtons;
			public int nDefaultRadioButton;
			[MarshalAs (UnmanagedType.LPWStr)]
			public string pszVerificationText;
			[MarshalAs (UnmanagedType.LPWStr)]
			public string pszExpandedInformation;
			[MarshalAs (UnmanagedType.LPWStr)]
			public string pszExpandedControlText;
			[MarshalAs (UnmanagedType.LPWStr)]
			public string pszCollapsedControlText;
			public IntPtr hFooterIcon;
			[MarshalAs (UnmanagedType.LPWStr)]
			public string pszFooter;
			public TaskDialogCallbackProc pfCallback;
			public IntPtr lpCallbackData;
			public uint cxWidth;
		}

		/// <summary>
		/// One custom button entry as stored in the unmanaged block: its ID and a native pointer to
		/// its label.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
		struct TASKDIALOG_BUTTON {
			public int nButtonID;
			public string pszButtonText;
		}

		/// <summary>
		/// Option bits combined into dwFlags; GetConfig uses only ENABLE_HYPERLINKS and
		/// ALLOW_DIALOG_CANCELLATION.
		/// </summary>
		[Flags]
		enum TDF {
			ENABLE_HYPERLINKS = 0x0001,
			USE_HICON_MAIN = 0x0002,
			USE_HICON_FOOTER = 0x0004,
			ALLOW_DIALOG_CANCELLATION = 0x0008,
			USE_COMMAND_LINKS = 0x0010,
			USE_COMMAND_LINKS_NO_ICON = 0x0020,
			EXPAND_FOOTER_AREA = 0x0040,
			EXPANDED_BY_DEFAULT = 0x0080,
			VERIFICATION_FLAG_CHECKED = 0x0100,
			SHOW_PROGRESS_BAR = 0x0200,
			SHOW_MARQUEE_PROGRESS_BAR = 0x0400,
			CALLBACK_TIMER = 0x0800,
			POSITION_RELATIVE_TO_WINDOW = 0x1000,
			RTL_LAYOUT = 0x2000,
			NO_DEFAULT_RADIO_BUTTON = 0x4000,
			CAN_BE_MINIMIZED = 0x8000
		}

		/// <summary>
		/// Notification codes passed to TaskDialogCallback; only CREATED is acted on.
		/// </summary>
		enum TDN {
			CREATED = 0,
			NAVIGATED = 1,
			BUTTON_CLICKED = 2, // wParam = Button ID
			HYPERLINK_CLICKED = 3, // lParam = (LPCWSTR)pszHREF
			TIMER = 4, // wParam = Milliseconds since dialog created or timer reset
			DESTROYED = 5,
			RADIO_BUTTON_CLICKED = 6, // wParam = Radio Button ID
			DIALOG_CONSTRUCTED = 7,
			VERIFICATION_CLICKED = 8, // wParam = 1 if checkbox checked, 0 if not, lParam is unused and always 0
			HELP = 9,
			EXPANDO_BUTTON_CLICKED = 10 // wParam = 0 (dialog is now collapsed), wParam != 0 (dialog is now expanded)
		}

		enum WM {
			USER = 0x0400
		}

		/// <summary>
		/// Bit values OR-ed into dwCommonButtons; None marks the positions in the standard-button
		/// map that add no button.
		/// </summary>
		enum TDCBF {
			None = 0,
			OK_BUTTON = 0x0001,
			YES_BUTTON = 0x0002,
			NO_BUTTON = 0x0004,
			CANCEL_BUTTON = 0x0008,
			RETRY_BUTTON = 0x0010,
			CLOSE_BUTTON = 0x0020
		}

		// See http://msdn.microsoft.com/en-us/library/ms632602.aspx
		[Flags]
		enum SWP {
			/// <summary>
			/// Flags for SetWindowPos; NOMOVE and NOSIZE leave the window's position and size alone
			/// when only its Z order changes.
			/// </summary>
			NOSIZE = 0x0001,
			NOMOVE = 0x0002,
			NOZORDER = 0x0004,
			NOREDRAW = 0x0008,
			NOACTIVATE = 0x0010,
			FRAMECHANGED = 0x0020, /* The frame changed: send WM_NCCALCSIZE */
			SHOWWINDOW = 0x0040,
			HIDEWINDOW = 0x0080,
			NOCOPYBITS = 0x0100,
			NOOWNERZORDER = 0x0200, /* Don't do owner Z ordering */
			NOSENDCHANGING = 0x0400, /* Don't send WM_WINDOWPOSCHANGING */

			DRAWFRAME = FRAMECHANGED,
			NOREPOSITION = NOOWNERZORDER,

			DEFERERASE = 0x2000,
			ASYNCWINDOWPOS = 0x4000
		}

		// See http://msdn.microsoft.com/en-us/library/bb787556.aspx
		enum TDM {

			// Non-button messages:
			NAVIGATE_PAGE = (int)WM.USER + 101, // wParam = (BOOL) (for future expansion) not currently used
												// pData = (TASKDIALOGCONFIG*) new configuration, cleared upon return

			CLICK_BUTTON = (int)WM.USER + 102, // wParam = Button ID
			SET_MARQUEE_PROGRESS_BAR = (int)WM.USER + 103, // wParam = (BOOL) 0 (noMarquee) else Marquee
			SET_PROGRESS_BAR_STATE = (int)WM.USER + 104, // wParam = (int)newState, one of PBST_*, returns prior state
			SET_PROGRESS_BAR_RANGE = (int)WM.USER + 105,
			SET_PROGRESS_BAR_POS = (int)WM.USER + 106, // wParam = (INT) new position
			SET_PROGRESS_BAR_MARQUEE = (int)WM.USER + 107,// wParam = (BOOL) Marquee=On/Off; lParam = SpeedInMilliseconds
			SET_ELEMENT_TEXT = (int)WM.USER + 108, // wParam = (TDE_*) element, lParam = text to switch to
			CLICK_RADIO_BUTTON = (int)WM.USER + 110, // wParam = Radio Button ID
			ENABLE_BUTTON = (int)WM.USER + 111, // wParam = (bool)enable, lParam = Button ID of which button to enable
			ENABLE_RADIO_BUTTON = (int)WM.USER + 112, // wParam = (bool)enable, lParam = Radio Button ID of which button to enable
			CLICK_VERIFICATION = (int)WM.USER + 113, // wParam = (bool)fCheck, lParam = (bool)fFocus
			UPDATE_ELEMENT_TEXT = (int)WM.USER + 114, // wParam = (TDE_*) element, lParam = text to switch to
			/// <summary>
			/// The only message this code sends, once per recorded ID from the CREATED callback.
			/// </summary>
			SET_BUTTON_ELEVATION_REQUIRED_STATE = (int)WM.USER + 115, // wParam = Button ID of which button to update, lParam = (bool)fElevationRequired
			UPDATE_ICON = (int)WM.USER + 116, // wParam = (TDIE_ICON_MAIN/TDIE_ICON_FOOTER) which icon to switch, lParam = new icon (as HICON)
		}

		#endregion
	}
}
