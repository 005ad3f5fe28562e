/*
 * Declares an enumeration with two named microprocessor types, CF2 and PR1.
 */
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;

namespace AlvaLix
{
    public enum MicroprocessorType
    {
        CF2,
        PR1
    }
}
