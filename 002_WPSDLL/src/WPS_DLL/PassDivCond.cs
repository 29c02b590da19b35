using SharedMemory;
using System.Drawing.Imaging;
using System.IO.Pipes;

using System.Xml.Schema;
using System;

using static WPS_DLL.WpsDll;
using static WPS_DLL.NozzleCheckPattern;
using static WPS_DLL.StringExtension;
using static CPDC_Setting.CPPetSetting_ST;

using size_t = System.Int32;
using int32 = System.Int32;
using UInt32 = System.UInt32;
using uint32 = System.UInt32;
using int8 = System.SByte;
using UInt8 = System.Byte;
namespace WPS_DLL
{
}
