/*
 * Single-instance modes. NotInited is zero, the enum's default value.
 */
using System.Windows;

namespace WpfSingleInstanceByEventWaitHandle
{
    //Process single instance
    public enum SingleInstanceModes
    {
        NotInited = 0,
        ForEveryUser = 1,
    }
}
