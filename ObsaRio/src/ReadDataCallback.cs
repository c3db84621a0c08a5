using System.Timers;
using System.IO.Ports;
using System.CodeDom;

namespace ObsaRio
{
}
