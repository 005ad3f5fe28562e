/*
 * Shows one processed instrument record as a fixed table of named readings with units. The
 * constructor builds thirteen rows, taking their names and units from Global.GetString, and
 * LoadValues later overwrites each row's Value by position. Rows and values are matched by index
 * alone, so the constructor must run before LoadValues, and both must keep the same order.
 */
using L200XLibrary;
using L200XLibrary.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace L200XDesktopUI.ViewModels.DockableViewModels
{
    public class DockableNumericGridViewModel : DockableBaseViewModel
    {
        /// <summary>
        /// LoadValues writes rows 0 to 12 of this collection by index, so removing, inserting or
        /// reordering items breaks the mapping or throws an out-of-range error.
        /// </summary>
        public ObservableCollection<DataGridItem> DataGridItems { get; set; } = new ObservableCollection<DataGridItem>();

        public DockableNumericGridViewModel(string Name, DockableWindowTag tag) : base(tag)
        {
            //Load the data grid from properties given the name of the viewmodel.
            Title = Name;
            // The order of these Add calls fixes the indices LoadValues uses: row 0 is total
            // concentration and row 12 is time.
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_TotalConcentration"), Units = Global.GetString("DockableNumericGrid_TotalConcentrationUnits") });
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_MeanSize"), Units = Global.GetString("DockableNumericGrid_MeanSizeUnits") });
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_OpticalTransmission"), Units = Global.GetString("DockableNumericGrid_OpticalTransmissionUnits") });
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_BeamC"), Units = Global.GetString("DockableNumericGrid_BeamCUnits") });
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_Depth"), Units = Global.GetString("DockableNumericGrid_DepthUnits") });
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_Temperature"), Units = Global.GetString("DockableNumericGrid_TemperatureUnits") });
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_SupplyVoltage"), Units = Global.GetString("DockableNumericGrid_SupplyVoltageUnits") });
            // The three external sensor rows share one units key; LoadValues fills them from
            // analog inputs 1 to 3, read in volts.
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_ExternalSensor1"), Units = Global.GetString("DockableNumericGrid_ExternalSensorUnits") });
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_ExternalSensor2"), Units = Global.GetString("DockableNumericGrid_ExternalSensorUnits") });
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_ExternalSensor3"), Units = Global.GetString("DockableNumericGrid_ExternalSensorUnits") });
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_InternalHumidity"), Units = Global.GetString("DockableNumericGrid_InternalHumidityUnits") });
            // The date and time rows have empty units because their values are already formatted
            // text.
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_Date"), Units = "" });
            DataGridItems.Add(new DataGridItem { Name = Global.GetString("DockableNumericGrid_Time"), Units = "" });

        }

        /// <summary>
        /// Function to load the data into the grid given a processed data model.
        /// </summary>
        /// <param name="processedRecord"></param>
        public void LoadValues(L200XProcessedDataModel processedRecord)
        {

            // Each format string fixes the number of decimals, so 1.23456 shows as 1.235 here and
            // as 1.23 in the two-decimal rows.
            DataGridItems[0].Value = (processedRecord.TotalConcentration).ToString("0.000");
            DataGridItems[1].Value = (processedRecord.MeanDiameter).ToString("0.00");
            // Transmission is multiplied by 100 before formatting, so a value of 0.853 shows as
            // 85.3.
            DataGridItems[2].Value = (processedRecord.OpticalTransmission * 100.0).ToString("0.0");
            DataGridItems[3].Value = (processedRecord.BeamAttenuation).ToString("0.00");
            DataGridItems[4].Value = (processedRecord.Depth).ToString("0.00");
            DataGridItems[5].Value = (processedRecord.Temperature).ToString("0.00");
            DataGridItems[6].Value = (processedRecord.SupplyVoltage_volts).ToString("0.00");
            DataGridItems[7].Value = (processedRecord.AnalogInput1_volts).ToString("0.00");
            DataGridItems[8].Value = (processedRecord.AnalogInput2_volts).ToString("0.00");
            DataGridItems[9].Value = (processedRecord.AnalogInput3_volts).ToString("0.00");
            // Humidity uses the default ToString with no fixed number of decimals, unlike the
            // other numeric rows.
            DataGridItems[10].Value = (processedRecord.Humidity).ToString();
            // One DateTime built from the record feeds both the date row and the time row, so the
            // two always come from the same moment.
            DateTime recordTime = ExtensionMethods.ToDateTime(processedRecord);
            DataGridItems[11].Value = Global.DateTimeToString(recordTime, "yyyy/MM/dd");
            DataGridItems[12].Value = Global.DateTimeToString(recordTime, "HH:mm:ss");
        }
    }
}
