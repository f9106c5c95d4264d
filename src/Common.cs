/*
 * Defines a WPF value converter that subtracts a fixed margin from a bound height, and a parameter
 * bag that hands paths, version and selected MCUs to the patch worker threads. It also holds a
 * record for an installed tool's version and folder, and XML-serializable classes that map a
 * device list file whose Device elements carry a ChipInfo element with vendor, name and work-RAM
 * attributes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Xml.Serialization;

namespace EVRIRIX
{
    public class ModuleConfigHeightConverter : IValueConverter
    {
        /// <summary>
        /// Margin in device-independent units taken off the bound height.
        /// </summary>
        public int Height { get; set; }

        public ModuleConfigHeightConverter(int height)
        {
            Height = height;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return 0;

            // The bound value must be a boxed double; with Height 130, an ActualHeight of 600
            // yields 470, and anything under 130 is clamped to 0.
            double actualHeight = (double)value;
            return Math.Max(actualHeight - Height, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding.DoNothing leaves the source untouched, so the binding only works from source
            // to target.
            return Binding.DoNothing;
        }
    }

    public class SaveInfo
    {
        public string SavePath;
        /// <summary>
        /// Version text that JLinkPatch parses with Convert.ToInt32, so it has to be a digit
        /// string.
        /// </summary>
        public string SaveVer;
        /// <summary>
        /// Filled from the MCU picker's SelectedItems, and each item is read as a string part
        /// number.
        /// </summary>
        public System.Collections.IList SelectedMCU { get; set; }
    }

    public class EWInfo
    {
        public string Version { get; set; }
        //安装路径
        public string Location { get; set; }
    }

    public class JLinkDevice
    {
        [XmlElement("Device")]
        public List<Device> DeviceList { get; set; }       
    }

    public class Device
    {
        [XmlElement("ChipInfo")]
        public ChipInfos ChipInfo { get; set; }
    }

    public class ChipInfos
    {
        [XmlAttribute("Vendor")]
        public string Vendor { get; set; }
        [XmlAttribute("Name")]
        public string Name { get; set; }
        [XmlAttribute("WorkRAMAddr")]
        public int WorkRAMAddr { get; set; }
        [XmlAttribute("WorkRAMSize")]
        public int WorkRAMSize { get; set; }

    }
}
