/*
 * Integer codes 0 to 3 for the four record widths U8, U16, U32 and S32.
 */
namespace Bramezo.Disc;

public enum RecordWidth : int
{
    U8 = 0,
    U16 = 1,
    U32 = 2,
    S32 = 3
}
