using System;
using System.Linq;

namespace Traces.Shimadzu
{
    //        the Shimadzu.Lcmsdata class has this parameter keys. 
    //        For the purpose of keeping some flexibiliy and compatibility with several Triple Quad systems,
    //        I use System.String as keys. So, this class provides the detail of those keys. 
    internal class MrmChannelConstant
    {
        // This constant list is from MRM Channel list created by Shimadzu LabSolutions LCMSMS Optimization 
        // software and both ASCII and Excel files are provided. In Excel, the list has an extra new line. 
        // In the current version, you can only choose to use the ASCII version. If you do anything that causes
        // inconsistance in the number of header items, this program returns an error or work inproperly.
        // This list below consists of AB SCIEX LC-MS/MS system specific parameter set. 
        private const string ShimadzuHeaderItemsString = "Name\tType\tm/z(1)\tm/z(2)\tRet. Time\tUnit\tConc.(1)\tConc.(2)\tConc.(3)\tConc.(4)\tConc.(5)\tBand\tProcessStartTime\tProcessEndTime\tRef. Mode\tPk. Select\tCalc. by\tFit Type\tZero\tWeight\tWindow/Band\tSpiked\tEvent\t3rd Coefficient\t2nd Coefficient\t1st Coefficient\tIntersection\tRef STD ID\tCorrection Factor\tStandard Concentration Factor\tStart Time\tEnd Time\tAcquisition Mode\tPolarity\tEvent Time\tComment\tMicro Scan\tInterface Voltage\tCorona Needle\tQ1 Resolution\tQ3 Resolution\tTarget Pause Time\tTarget Dwell Time\tTarget DL Bias\tTarget Qarray DC\tTarget Q1 Pre Bias\tTarget Collision Energy\tTarget Q3 Pre Bias\tTarget Use For Survey Event";
        /// <summary>
        /// The seven columns every channel reads or derives values from. The schedule loader also
        /// accepts "Q1", "Q3" and "CE" in place of three of them.
        /// </summary>
        private const string RequiredHeaderItemsString = "Name\tm/z(1)\tm/z(2)\tStart Time\tEnd Time\tPolarity\tTarget Collision Energy"; 

        /// <summary>
        /// Each access splits again and returns a new array, so callers may modify it without
        /// affecting other callers.
        /// </summary>
        public static string[] ShimadzuHeaderItems
        {
            get
            {
                // Split keeps the column order of the constant string.
                return ShimadzuHeaderItemsString.Split('\t').ToArray<string>();
            }
        }

        public static string[] RequiredHeaderItems
        {
            get
            {
                return RequiredHeaderItemsString.Split('\t').ToArray<string>();
            }
        }
    }
}
