/*
 * Defines numeric codes for standard task-dialog buttons and icons; icon values are negative.
 */
namespace Sollaza.MacDrive.MainApp.UI
{
    enum TaskDialogStandardButtonType {
      OK = 1,
      Cancel = 2,
      Retry = 4,
      Yes = 6,
      No = 7,
      Close = 8
    }
    public enum TaskDialogStandardIconType {
      Warning = -1,
      Error = -2,
      Information = -3,
      Shield = -4
    }
}
