namespace Syretec.Meter
{
    public enum EnergySharedValueType : int
    {
        /// <summary>
        /// Members after None take implicit sequential values, so inserting or reordering an entry
        /// shifts every later code; new entries belong only at the end.
        /// </summary>
        None = 0,                                    // Invalid value

        /// <summary>
        /// Each quantity group repeats the same pattern: total import and export, four quadrants,
        /// then the same six for L1, L2 and L3.
        /// </summary>
        EnergyActiveImport,                             // Energy. Active. Import (+A) 
        EnergyActiveExport,                             // Energy. Active. Export (-A) 
        EnergyActiveQ1,                                 // Energy. Active. Quadrant 1 
        EnergyActiveQ2,                                 // Energy. Active. Quadrant 2 
        EnergyActiveQ3,                                 // Energy. Active. Quadrant 3 
        EnergyActiveQ4,                                 // Energy. Active. Quadrant 4 
        EnergyActiveImportL1,                           // Energy. Active. Import (+A) L1 
        EnergyActiveExportL1,                           // Energy. Active. Export (-A) L1 
        EnergyActiveQ1L1,                               // Energy. Active. Quadrant 1 and L1 
        EnergyActiveQ2L1,                               // Energy. Active. Quadrant 2 and L1 
        EnergyActiveQ3L1,                               // Energy. Active. Quadrant 3 and L1 
        EnergyActiveQ4L1,                               // Energy. Active. Quadrant 4 and L1 
        EnergyActiveImportL2,                           //!< Energy. Active. Import (+A) L2 
        EnergyActiveExportL2,                           //!< Energy. Active. Export (-A) L2 
        EnergyActiveQ1L2,                               //!< Energy. Active. Quadrant 1 and L2 
        EnergyActiveQ2L2,                               //!< Energy. Active. Quadrant 2 and L2 
        EnergyActiveQ3L2,                               //!< Energy. Active. Quadrant 3 and L2 
        EnergyActiveQ4L2,                               //!< Energy. Active. Quadrant 4 and L2 
        EnergyActiveImportL3,                           //!< Energy. Active. Import (+A) L3 
        EnergyActiveExportL3,                           //!< Energy. Active. Export (-A) L3 
        EnergyActiveQ1L3,                               //!< Energy. Active. Quadrant 1 and L3 
        EnergyActiveQ2L3,                               //!< Energy. Active. Quadrant 2 and L3 
        EnergyActiveQ3L3,                               //!< Energy. Active. Quadrant 3 and L3 
        EnergyActiveQ4L3,                               //!< Energy. Active. Quadrant 4 and L3 
        EnergyReactiveImport,                           //!< Energy. Reactive. Import (+R) 
        EnergyReactiveExport,                           //!< Energy. Reactive. Export (-R) 
        EnergyReactiveQ1,                               //!< Energy. Reactive. Quadrant 1 
        EnergyReactiveQ2,                               //!< Energy. Reactive. Quadrant 2 
        EnergyReactiveQ3,                               //!< Energy. Reactive. Quadrant 3 
        EnergyReactiveQ4,                               //!< Energy. Reactive. Quadrant 4 
        EnergyReactiveImportl1,                         //!< Energy. Reactive. Import (+R) L1 
        EnergyReactiveExportl1,                         //!< Energy. Reactive. Export (-R) L1 
        EnergyReactiveQ1L1,                             //!< Energy. Reactive. Quadrant 1 and L1 
        EnergyReactiveQ2L1,                             //!< Energy. Reactive. Quadrant 2 and L1 
        EnergyReactiveQ3L1,                             //!< Energy. Reactive. Quadrant 3 and L1 
        EnergyReactiveQ4L1,                             //!< Energy. Reactive. Quadrant 4 and L1 
        EnergyReactiveImportL2,                         //!< Energy. Reactive. Import (+R) L2 
        EnergyReactiveExportL2,                         //!< Energy. Reactive. Export (-R) L2 
        EnergyReactiveQ1L2,                             //!< Energy. Reactive. Quadrant 1 and L2 
        EnergyReactiveQ2L2,                             //!< Energy. Reactive. Quadrant 2 and L2 
        EnergyReactiveQ3L2,                             //!< Energy. Reactive. Quadrant 3 and L2 
        EnergyReactiveQ4L2,                             //!< Energy. Reactive. Quadrant 4 and L2 
        EnergyReactiveImportL3,                         //!< Energy. Reactive. Import (+R) L3 
        EnergyReactiveExportL3,                         //!< Energy. Reactive. Export (-R) L3 
        EnergyReactiveQ1L3,                             //!< Energy. Reactive. Quadrant 1 and L3 
        EnergyReactiveQ2L3,                             //!< Energy. Reactive. Quadrant 2 and L3 
        EnergyReactiveQ3L3,                             //!< Energy. Reactive. Quadrant 3 and L3 
        EnergyReactiveQ4L3,                             //!< Energy. Reactive. Quadrant 4 and L3 
        EnergyApparentImport,                           //!< Energy. Apparent. Import (+S) 
        EnergyApparentExport,                           //!< Energy. Apparent. Export (-S) 
        EnergyApparentQ1,                               //!< Energy. Apparent. Quadrant 1 
        EnergyApparentQ2,                               //!< Energy. Apparent. Quadrant 2 
        EnergyApparentQ3,                               //!< Energy. Apparent. Quadrant 3 
        EnergyApparentQ4,                               //!< Energy. Apparent. Quadrant 4 
        EnergyApparentImportL1,                         //!< Energy. Apparent. Import (+S) L1 
        EnergyApparentExportL1,                         //!< Energy. Apparent. Export (-S) L1 
        EnergyApparentQ1L1,                             //!< Energy. Apparent. Quadrant 1 and L1 
        EnergyApparentQ2L1,                             //!< Energy. Apparent. Quadrant 2 and L1 
        EnergyApparentQ3L1,                             //!< Energy. Apparent. Quadrant 3 and L1 
        EnergyApparentQ4L1,                             //!< Energy. Apparent. Quadrant 4 and L1 
        EnergyApparentImportL2,                         //!< Energy. Apparent. Import (+S) L2 
        EnergyApparentExportL2,                         //!< Energy. Apparent. Export (-S) L2 
        EnergyApparentQ1L2,                             //!< Energy. Apparent. Quadrant 1 and L2 
        EnergyApparentQ2L2,                             //!< Energy. Apparent. Quadrant 2 and L2 
        EnergyApparentQ3L2,                             //!< Energy. Apparent. Quadrant 3 and L2 
        EnergyApparentQ4L2,                             //!< Energy. Apparent. Quadrant 4 and L2 
        EnergyApparentImportL3,                         //!< Energy. Apparent. Import (+S) L3 
        EnergyApparentExportL3,                         //!< Energy. Apparent. Export (-S) L3 
        EnergyApparentQ1L3,                             //!< Energy. Apparent. Quadrant 1 and L3 
        EnergyApparentQ2L3,                             //!< Energy. Apparent. Quadrant 2 and L3 
        EnergyApparentQ3L3,                             //!< Energy. Apparent. Quadrant 3 and L3 
        EnergyApparentQ4L3,                             //!< Energy. Apparent. Quadrant 4 and L3 
        /// <summary>
        /// Period values are per measuring period rather than running totals.
        /// </summary>
        EnergyPeriodActiveImport,                       //!< Energy. Active. Period. Import (+Aperiod)
        EnergyPeriodActiveExport,                       //!< Energy. Active. Period. Export (-Aperiod)
        EnergyPeriodReactiveImport,                     //!< Energy. Reactive. Period. Import (+Rperiod)
        EnergyPeriodReactiveExport,                     //!< Energy. Reactive. Period. Export (-Rperiod)
        EnergyPeriodApparentImport,                     //!< Energy. Apparent. Period. Import (+Speriod)
        EnergyPeriodApparentExport,                     //!< Energy. Apparent. Period. Export (-Speriod)
        PowerActiveImport,                              //!< Power. Active. Import (P+A) 
        PowerActiveExport,                              //!< Power. Active. Export (P-A) 
        PowerActiveQ1,                                  //!< Power. Active. Quadrant 1 
        PowerActiveQ2,                                  //!< Power. Active. Quadrant 2 
        PowerActiveQ3,                                  //!< Power. Active. Quadrant 3 
        PowerActiveQ4,                                  //!< Power. Active. Quadrant 4 
        PowerActiveImportL1,                            //!< Power. Active. Import (P+A) L1 
        PowerActiveExportL1,                            //!< Power. Active. Export (P-A) L1 
        PowerActiveQ1L1,                                //!< Power. Active. Quadrant 1 and L1 
        PowerActiveQ2L1,                                //!< Power. Active. Quadrant 2 and L1 
        PowerActiveQ3L1,                                //!< Power. Active. Quadrant 3 and L1 
        PowerActiveQ4L1,                                //!< Power. Active. Quadrant 4 and L1 
        PowerActiveImportL2,                            //!< Power. Active. Import (P+A) L2 
        PowerActiveExportL2,                            //!< Power. Active. Export (P-A) L2 
        PowerActiveQ1L2,                                //!< Power. Active. Quadrant 1 and L2 
        PowerActiveQ2L2,                                //!< Power. Active. Quadrant 2 and L2 
        PowerActiveQ3L2,                                //!< Power. Active. Quadrant 3 and L2 
        PowerActiveQ4L2,                                //!< Power. Active. Quadrant 4 and L2 
        PowerActiveImportL3,                            //!< Power. Active. Import (P+A) L3 
        PowerActiveExportL3,                            //!< Power. Active. Export (P-A) L3 
        PowerActiveQ1L3,                                //!< Power. Active. Quadrant 1 and L3 
        PowerActiveQ2L3,                                //!< Power. Active. Quadrant 2 and L3 
        PowerActiveQ3L3,                                //!< Power. Active. Quadrant 3 and L3 
        PowerActiveQ4L3,                                //!< Power. Active. Quadrant 4 and L3 
        PowerReactiveImport,                            //!< Power. Reactive. Import (P+R) 
        PowerReactiveExport,                            //!< Power. Reactive. Export (P-R) 
        PowerReactiveQ1,                                //!< Power. Reactive. Quadrant 1 
        PowerReactiveQ2,                                //!< Power. Reactive. Quadrant 2 
        PowerReactiveQ3,                                //!< Power. Reactive. Quadrant 3 
        PowerReactiveQ4,                                //!< Power. Reactive. Quadrant 4 
        PowerReactiveImportL1,                          //!< Power. Reactive. Import (P+R) L1 
        PowerReactiveExportL1,                          //!< Power. Reactive. Export (P-R) L1 
        PowerReactiveQ1L1,                              //!< Power. Reactive. Quadrant 1 and L1 
        PowerReactiveQ2L1,                              //!< Power. Reactive. Quadrant 2 and L1 
        PowerReactiveQ3L1,                              //!< Power. Reactive. Quadrant 3 and L1 
        PowerReactiveQ4L1,                              //!< Power. Reactive. Quadrant 4 and L1 
        PowerReactiveImportL2,                          //!< Power. Reactive. Import (P+R) L2 
        PowerReactiveExportL2,                          //!< Power. Reactive. Export (P-R) L2 
        PowerReactiveQ1L2,                              //!< Power. Reactive. Quadrant 1 and L2 
        PowerReactiveQ2L2,                              //!< Power. Reactive. Quadrant 2 and L2 
        PowerReactiveQ3L2,                              //!< Power. Reactive. Quadrant 3 and L2 
        PowerReactiveQ4L2,                              //!< Power. Reactive. Quadrant 4 and L2 
        PowerReactiveImportL3,                          //!< Power. Reactive. Import (P+R) L3 
        PowerReactiveExportL3,                          //!< Power. Reactive. Export (P-R) L3 
        PowerReactiveQ1L3,                              //!< Power. Reactive. Quadrant 1 and L3 
        PowerReactiveQ2L3,                              //!< Power. Reactive. Quadrant 2 and L3 
        PowerReactiveQ3L3,                              //!< Power. Reactive. Quadrant 3 and L3 
        PowerReactiveQ4L3,                              //!< Power. Reactive. Quadrant 4 and L3 
        PowerApparentImport,                            //!< Power. Apparent. Import (P+S) 
        PowerApparentExport,                            //!< Power. Apparent. Export (P-S) 
        PowerApparentQ1,                                //!< Power. Apparent. Quadrant 1 
        PowerApparentQ2,                                //!< Power. Apparent. Quadrant 2 
        PowerApparentQ3,                                //!< Power. Apparent. Quadrant 3 
        PowerApparentQ4,                                //!< Power. Apparent. Quadrant 4 
        PowerApparentImportL1,                          //!< Power. Apparent. Import (P+S) L1 
        PowerApparentExportL1,                          //!< Power. Apparent. Export (P-S) L1 
        PowerApparentQ1L1,                              //!< Power. Apparent. Quadrant 1 and L1 
        PowerApparentQ2L1,                              //!< Power. Apparent. Quadrant 2 and L1 
        PowerApparentQ3L1,                              //!< Power. Apparent. Quadrant 3 and L1 
        PowerApparentQ4L1,                              //!< Power. Apparent. Quadrant 4 and L1 
        PowerApparentImportL2,                          //!< Power. Apparent. Import (P+S) L2 
        PowerApparentExportL2,                          //!< Power. Apparent. Export (P-S) L2 
        PowerApparentQ1L2,                              //!< Power. Apparent. Quadrant 1 and L2 
        PowerApparentQ2L2,                              //!< Power. Apparent. Quadrant 2 and L2 
        PowerApparentQ3L2,                              //!< Power. Apparent. Quadrant 3 and L2 
        PowerApparentQ4L2,                              //!< Power. Apparent. Quadrant 4 and L2 
        PowerApparentImportL3,                          //!< Power. Apparent. Import (P+S) L3 
        PowerApparentExportL3,                          //!< Power. Apparent. Export (P-S) L3 
        PowerApparentQ1L3,                              //!< Power. Apparent. Quadrant 1 and L3 
        PowerApparentQ2L3,                              //!< Power. Apparent. Quadrant 2 and L3 
        PowerApparentQ3L3,                              //!< Power. Apparent. Quadrant 3 and L3 
        PowerApparentQ4L3,                              //!< Power. Apparent. Quadrant 4 and L3 
        /// <summary>
        /// Average and maximum period powers are separate codes, so a profile record may carry both
        /// for one interval.
        /// </summary>
        PowerPeriodAverageActiveImport,                 //!< Power. Active. Period. Average. Import (P+Aperiod) 
        PowerPeriodAverageActiveExport,                 //!< Power. Active. Period. Average. Export (P-Aperiod) 
        PowerPeriodAverageReactiveImport,               //!< Power. Reactive. Period. Average. Import (P+Rperiod) 
        PowerPeriodAverageReactiveExport,               //!< Power. Reactive. Period. Average. Export (P-Rperiod) 
        PowerPeriodAverageApparentImport,               //!< Power. Apparent. Period. Average. Import (P+Speriod) 
        PowerPeriodAverageApparentExport,               //!< Power. Apparent. Period. Average. Export (P-Speriod) 
        PowerPeriodMaxActiveImport,                     //!< Power. Active. Period. Import (P+Aperiod)
        PowerPeriodMaxActiveExport,                     //!< Power. Active. Period. Export (P-Aperiod)
        PowerPeriodMaxReactiveImport,                   //!< Power. Reactive. Period. Import (P+Rperiod)
        PowerPeriodMaxReactiveExport,                   //!< Power. Reactive. Period. Export (P-Rperiod)
        PowerPeriodMaxApparentImport,                   //!< Power. Apparent. Period. Import (P+Speriod)
        PowerPeriodMaxApparentExport,                   //!< Power. Apparent. Period. Export (P-Speriod)
        /// <summary>
        /// Phase quantities from here on have no quadrant split.
        /// </summary>
        CurrentL1,                                      //!< Current L1 
        CurrentL2,                                      //!< Current L2 
        CurrentL3,                                      //!< Current L3 
        CurrentNeutral,                                 //!< Current Neutral 
        VoltageL1,                                      //!< Voltage L1 
        VoltageL2,                                      //!< Voltage L2 
        VoltageL3,                                      //!< Voltage L3 
        VoltageNeutral,                                 //!< Voltage Neutral 
        PowerFactor,                                    //!< Power Factor 
        PowerFactorL1,                                  //!< Power Factor 
        PowerFactorL2,                                  //!< Power Factor 
        PowerFactorL3,                                  //!< Power Factor 
        VoltageL12,                                     //!< Voltage L12 
        VoltageL23,                                     //!< Voltage L23 
        VoltageL13,                                     //!< Voltage L13 
        Frequency,                                      //!< Frequency 
        Temperature,                                    //!< Temperature 
        AngleCurrentL1VoltageL1,                        //!< Angle between CurrentL1 and VoltageL1 
        AngleCurrentL2VoltageL2,                        //!< Angle between CurrentL2 and VoltageL2 
        AngleCurrentL3VoltageL3,                        //!< Angle between CurrentL3 and VoltageL3 
        AngleCurrentL1CurrentL2,                        //!< Angle between CurrentL1 and CurrentL2 
        AngleCurrentL2CurrentL3,                        //!< Angle between CurrentL2 and CurrentL3 
        AngleCurrentL1CurrentL3,                        //!< Angle between CurrentL1 and CurrentL3 
        AngleVoltageL1VoltageL2,                        //!< Angle between VoltageL1 and VoltageL2 
        AngleVoltageL2VoltageL3,                        //!< Angle between VoltageL2 and VoltageL3 
        AngleVoltageL1VoltageL3,                        //!< Angle between VoltageL1 and VoltageL3 
        AngleCurrentShiftL1,                            //!< Angle current conversion L1 
        AngleCurrentShiftL2,                            //!< Angle current conversion L2 
        AngleCurrentShiftL3,                            //!< Angle current conversion L3 
        AngleVoltageShiftL1,                            //!< Angle voltage conversion L1 
        AngleVoltageShiftL2,                            //!< Angle voltage conversion L2 
        AngleVoltageShiftL3,                            //!< Angle voltage conversion L3 
        CurrentDifferentL1,                             //!< Difference in currents in input and output L1 
        CurrentDifferentL2,                             //!< Difference in currents in input and output L2 
        CurrentDifferentL3,                             //!< Difference in currents in input and output L3 
        VoltageDistortL1,                               //!< Voltage distortion L1 
        VoltageDistortL2,                               //!< Voltage distortion L2 
        VoltageDistortL3,                               //!< Voltage distortion L3 
        EnergyLossline,                                 //!< Line Energy Loss 
        EnergyLossTransformer,                          //!< Transformers Energy Loss 
        LoadState,                                      //!< Load of Summator Current 
        MeterState,                                     //!< Current Statement 
        /// <summary>
        /// Limit codes alternate between an instantaneous limit and a per-profile threshold for
        /// each direction.
        /// </summary>
        PowerLimitActiveImport,                         //!< Power limit (+A ACL/UCL) 
        PowerLimitPeriodActiveImport,                   //!< Maximum threshold for profile (+A Ideal ACL) 
        PowerLimitActiveExport,                         //!< Power limit (-A ACL/UCL) 
        PowerLimitPeriodActiveExport,                   //!< Maximum threshold for profile (-A Ideal ACL) 
        PowerLimitReactiveImport,                       //!< Power limit (+R ACL/UCL) 
        PowerLimitPeriodReactiveImport,                 //!< Maximum threshold for profile (+R Ideal ACL) 
        PowerLimitReactiveExport,                       //!< Power limit (-R ACL/UCL) 
        PowerLimitPeriodReactiveExport,                 //!< Maximum threshold for profile (-R Ideal ACL) 
        LcdSwitchPeriod,                                //!< LCD switching period 
        TrafficDay,                                     //!< Day traffic 
        Date,                                           //!< Date 
        Time,                                           //!< Time 
        ActiveChannel,                                  //!< Active channel of the meter 
        /// <summary>
        /// These period quadrant codes sit after the non-energy codes, so energy codes do not form
        /// one contiguous range.
        /// </summary>
        EnergyPeriodReactiveQ1,                         //!< Energy Reactive Period Quadrant 1 (+Rperiod1) 
        EnergyPeriodReactiveQ2,                         //!< Energy Reactive Period Quadrant 2 (+Rperiod2) 
        EnergyPeriodReactiveQ3,                         //!< Energy Reactive Period Quadrant 3 (-Rperiod3) 
        EnergyPeriodReactiveQ4,                         //!< Energy Reactive Period Quadrant 4 (-Rperiod4) 
        AcpTemperature,                                 //!< Current temperature from power supply unit 
        /// <summary>
        /// P1 and P2 codes refer to two separate profile period kinds.
        /// </summary>
        CaptureP2,                                      //!< Prl2 message fetch time from beginning of period 
        PowerReactiveFactorMaxP2,                       //!< The largest value of total reactive power at phases of Pr2 periods 
        PowerApparentMinP2,                             //!< The minimum value of total apparent power at phases of Pr2 periods 
        PowerApparentMaxP2,                             //!< The largest value of total apparent power at phases of Pr2 periods 
        PowerActiveMinP2,                               //!< Minimum value of total active power at phases of Pr2 periods 
        PowerActiveMaxP2,                               //!< The largest value of total active power at phases of Pr2 periods 
        PowerReactiveFactorMinP1,                       //!< The minimum value of total reactive power at phases of Pr1 periods 
        PowerReactiveFactorMaxP1,                       //!< The largest value of total reactive power at phases of Pr1 periods 
        PowerActiveMaxP1Avg,                            //!< The biggest value of the average total active power of the recording 
        PowerActiveMaxP1PeaksAvg,                       //!< The biggest peak value of the average total active power of recording 
        PowerActiveImportMax,                           //!< The biggest value of the total active power of consumption 
    };
}
