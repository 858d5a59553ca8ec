using System;
using System.Collections.Generic;
using System.Linq;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.Common.DataFormats;
using static BravaRex.HardwareAccess.OcMailboxTuning;

namespace BravaRex.HardwareAccess
{
    public class OcMailboxValueConversion
    {
        IOcMailboxAccess mailboxAccess;
        IPlatformInformation platformInfo;
        public OcMailboxValueConversion(IOcMailboxAccess mailboxAccess, IPlatformInformation platformInfo)
        {
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");

            this.mailboxAccess = mailboxAccess;
            this.platformInfo = platformInfo;

            MailboxMultipliers = new Dictionary<uint, decimal>();
            // This entry halves every display value of mailbox 69. Write values are unaffected.
            MailboxMultipliers.Add(69, 0.5m);
            // Each key is checked against the mailbox id it reads its floor from. The lookup only
            // happens when the floor command is supported and undervolt protection is enabled.
            _floorValueMappings.Add(72, 192);
            _floorValueMappings.Add(70, 191);
            _floorValueMappings.Add(38, 197);
            _floorValueMappings.Add(36, 196);
            _floorValueMappings.Add(12, 188);
            _floorValueMappings.Add(87, 187);
            _floorValueMappings.Add(284, 198);
            _floorValueMappings.Add(285, 199);
            
            for (int i = 0; i < MailboxFieldId.CoreVFPointVoltageOffset.Count(); i++)
            {
                // The ids are paired by position, so the i-th offset id gets the i-th floor id.
                // The floor sequence must be at least as long, or ElementAt throws. Add throws on
                // a duplicate key, so an id already listed above would fail construction.
                _floorValueMappings.Add(MailboxFieldId.CoreVFPointVoltageOffset.ElementAt(i), MailboxFieldId.CoreVFPointVoltageOffsetFloor.ElementAt(i));
            }
            
            for (int i = 0; i < MailboxFieldId.CacheVFPointVoltageOffset.Count(); i++)
            {
                _floorValueMappings.Add(MailboxFieldId.CacheVFPointVoltageOffset.ElementAt(i), MailboxFieldId.CacheVFPointVoltageOffsetFloor.ElementAt(i));
            }
        }

        // keyed on mailbox id - maps offset/override mailbox ID to multiplier
        public Dictionary<uint, decimal> MailboxMultipliers { get; private set; }

        // 3 picks a number of decimal places large enough to detect most sneaky 1mV values
        private int decimalPlacesRequired = 3;

        // key mailbox id is mapped to mailbox id it needs to check the floor value on

        private Dictionary<uint, uint> _floorValueMappings = new Dictionary<uint, uint>();

        // declares list of supported values for each mailbox ID
        // addition of new values must be vetted with Product owner to ensure data is accurate

        public List<OcMailboxSupportedValue> GetMailboxSupportedValues(MailboxFieldInfo mailbox, uint bootValue)
        {
            Contract.Assert(mailbox != null, "MAILBOX field info must not be null");
            List<OcMailboxSupportedValue> result = new List<OcMailboxSupportedValue>();

            // This field is shared across calls, so it is reset here. Otherwise a previous call
            // that set 0 places would make this field round to whole numbers.
            decimalPlacesRequired = 3;

            try
            {
                if (mailbox != null)
                {
                    uint minValue = 0;
                    // The default range is every value the field width allows. For example, a
                    // Length of 8 gives 0 to 255. The cases below narrow or replace it.
                    uint maxValue = (uint)(Math.Pow(2, mailbox.Length) - 1);

                    decimal multiplier = MailboxMultipliers.ContainsKey(mailbox.Id) ? MailboxMultipliers[mailbox.Id] : 1.0M;  // 1.0 is the default

                    switch (mailbox.Id)
                    {
                        // These fields return a fixed two-entry list straight away, skipping the
                        // multiplier, floor and extra entries below.
                        case 17:
                            return InvertedBitList();
                        // The maximum comes from mailbox 18 at call time rather than from the
                        // field width.
                        case 0:
                            {
                                // For max voltage, need to read the appropriate maximum offset value.
                                maxValue = mailboxAccess.ReadMailboxValue(18, true);
                                minValue = 0;
                                break;
                            }
                        // The maximum comes from mailbox 73 at call time.
                        case 69:
                            {
                                maxValue = mailboxAccess.ReadMailboxValue(73, true);
                                minValue = 0;
                                break;
                            }
                        case 1:
                        case 16:
                        case 36:
                        case 70:
                        case 87:
                        case 308:
                            {
                                minValue = 512;
                                maxValue = 2048;
                                break;
                            }
                        case 3:
                        case 12:
                        case 38:
                        case 72:
                        case 81:
                        case 310:
                            {
                                // The bounds go through the data format, so -1000 and 999 are
                                // stored in that format's encoding. Zero decimal places round
                                // display values to whole numbers.
                                minValue = mailbox.DataFormat.ValueToBytes(-1000);
                                maxValue = mailbox.DataFormat.ValueToBytes(999);
                                decimalPlacesRequired = 0;
                                break;
                            }

                        case 51:
                        case 52:
                            return InvertedBitList();

                        case 64:
                        case 65:
                        case 66:
                        case 67:
                        case 68:
                            {
                                minValue = 4;
                                maxValue = 2046;
                                break;
                            }
                        case 89:
                        case 90:
                        case 311:
                            {
                                minValue = 0;
                                maxValue = 0x1f;
                                break;
                            }
                        case 284:
                        case 285:
                            {
                                minValue = 0;
                                maxValue = 0x100;
                                break;
                            }
                    }

                    // This runs after the switch, so it overrides any range the switch set for VF
                    // point ids. The range is 0 to 999 in the field's own units, encoded through
                    // the data format.
                    if (MailboxFieldId.CoreVFPointVoltageOffset.Contains(mailbox.Id) || MailboxFieldId.CacheVFPointVoltageOffset.Contains(mailbox.Id))
                    {
                        minValue = mailbox.DataFormat.ValueToBytes(0);
                        maxValue = mailbox.DataFormat.ValueToBytes(999);
                        decimalPlacesRequired = 3;
                    }

                    // The floor read replaces only the minimum. Because it runs after the switch
                    // and the VF point block, it takes precedence over their fixed minimums, while
                    // the maximum set there is kept.
                    if (platformInfo.ProcessorConstants.SupportsOCMBVoltageFloorCommand && platformInfo.IsUnderVoltProtectionEnabled)
                    {
                        uint floorLookupId;
                        if (_floorValueMappings.TryGetValue(mailbox.Id, out floorLookupId))
                        {
                            // We got a floor value id, so get the value
                            minValue = mailboxAccess.ReadMailboxValue(floorLookupId, true);
                        }
                    }

                    Dictionary<uint, decimal> valueList = mailbox.DataFormat.GetValueList(minValue, maxValue);
                    foreach (KeyValuePair<uint, decimal> mbVal in valueList)
                    {
                        // A failing entry is logged and skipped, and the rest of the list is still
                        // built.
                        try
                        {
                            decimal val = mbVal.Value;

                            if (MailboxFieldId.CoreVFPointVoltageOffset.Contains(mailbox.Id) || MailboxFieldId.CacheVFPointVoltageOffset.Contains(mailbox.Id))
                            {
                                // For example, 25 mV becomes 0.025, which still shows at 3 decimal
                                // places.
                                val /= 1000; // This value is specified in mV and we care about V
                            }

                            var mailboxSupportedValue = new OcMailboxSupportedValue
                            {
                                DisplayValue = Math.Round(val * multiplier, decimalPlacesRequired),
                                WriteValue = mbVal.Key
                            };

                            result.Add(mailboxSupportedValue);
                        }
                        catch (Exception ex)
                        {
                            Log.LogError(ex.ToString() + "Failed to get supported value list for mailbox ID " + mailbox.Id.ToString());
                            Log.LogError("Multiplier = {0}, Format = {1}, val = {2}", multiplier, mbVal.Value);
                        }
                    }

                    // The zero entry goes at the front, so 0 stays first ahead of the ascending
                    // range, which is where UpdateToClosestValue looks for it.
                    if (mailbox.Id == 1 || mailbox.Id == 70 || mailbox.Id == 36 ||
                        mailbox.Id == 308)
                    {
                        result.Insert(0, new OcMailboxSupportedValue
                        {
                            DisplayValue = 0,
                            WriteValue = 0
                        });
                    }
                    else if (mailbox.Id == 87)
                    {
                        // 0V is actually allowed for this field as a special mailbox behaviour
                        result.Insert(0, new OcMailboxSupportedValue
                        {
                            DisplayValue = 0,
                            WriteValue = 0
                        });
                    }
                    else if (mailbox.Id == 284 || mailbox.Id == 285)
                    {
                        // Despite 256 being a max value, 255 is accepted by mailbox. 2V special case.
                        result.Add(new OcMailboxSupportedValue
                        {
                            DisplayValue = 2.000m,
                            WriteValue = 255,
                        });
                    }
                    else if (OcMailboxTuning.IccMaxMailboxIds.Contains(mailbox.Id) && mailboxAccess.IsMailboxValidForThisPlatform(443))
                    {
                        result.Add(new OcMailboxSupportedValue
                        {
                            DisplayValue = Constants.TuningControlUnlimitedValue,
                            WriteValue = Constants.TuningControlUnlimitedValue
                        });
                    }
                    else if (mailbox.Id == 85)
                    {
                        result.Insert(0, new OcMailboxSupportedValue
                        {
                            DisplayValue = 0,
                            WriteValue = 0
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex.ToString() + "Failed to get supported value list for mailbox ID " + mailbox.Id.ToString());
            }

            return result;
        }

        /// <summary>
        /// Display 0 writes 1 and display 1 writes 0.
        /// </summary>
        List<OcMailboxSupportedValue> InvertedBitList()
        {
            List<OcMailboxSupportedValue> result = new List<OcMailboxSupportedValue>();

            result.Add(new OcMailboxSupportedValue() { DisplayValue = 0.0M, WriteValue = 1 });
            result.Add(new OcMailboxSupportedValue() { DisplayValue = 1.0M, WriteValue = 0 });

            return result;
        }

        /// <summary>
        /// Takes in a target value and a list of mailbox value maps and returns the best value in the set.
        /// This takes into account things such as always preferring a non-zero value over 0, exact matches always
        /// get 100% selection chance, and looks for the closest value before falling back to the first value if none
        /// are more appropriate.
        /// </summary>
        /// <param name="targetValue">The value that the best possible value is being looked for</param>
        /// <param name="valueMapping">The list of supported values to pick from</param>
        /// <returns>Returns the best possible value</returns>
        internal MailboxValueMapping UpdateToClosestValue(decimal targetValue, IEnumerable<MailboxValueMapping> valueMapping)
        {
            // valueMapping must hold at least one entry, because First() and Last() throw on an
            // empty sequence. The target is compared against WriteValue, not DisplayValue.
            bool skipFirst = false;
            MailboxValueMapping bestValue = null;

            var valueMaskFirst = valueMapping.First(); // In the normal case this will be the first item in the list - unless we are excluding it.
            var valueMaskLast = valueMapping.Last(); // In the normal case this will be the last item in the list - but re-used in a couple of ways below

            // A leading entry with display value 0 is treated as a separate off setting. It is
            // kept out of the range checks and the nearest-value search, and it is chosen only
            // when the target is exactly 0.
            if (valueMaskFirst.DisplayValue.Equals(0))
            {
                // We need to update our valueMask to be the second item in the list if the list has more than one entry.
                //   - That will correct our selector below.
                if (valueMapping.Count() > 1)
                    valueMaskFirst = valueMapping.ElementAt(1);

                skipFirst = true;
            }

            if (valueMapping.First().DisplayValue.Equals(0) && targetValue.Equals(0))
            {
                // If the target value is already 0, just use that.  Don't even check anything else.
                bestValue = valueMapping.First();
            }
            else if ((decimal)valueMaskLast.WriteValue <= targetValue)
            {
                // if it's bigger than the biggest value, use the biggest value
                bestValue = valueMaskLast;
            }
            else if ((decimal)valueMaskFirst.WriteValue > targetValue)
            {
                // if it's smaller than the smallest value, use the smallest value
                // beware to skip the first item if it is value 0.
                bestValue = valueMaskFirst;
            }
            else
            {
                IEnumerable<MailboxValueMapping> _valueMapping = valueMapping;

                // Make sure we exclude a discovered 0 value and get the comaprison from the next value
                if (skipFirst && valueMapping.Count() > 1)
                {
                    _valueMapping = _valueMapping.Skip(1);
                }

                // if we are between two values, use the closer of the two values
                MailboxValueMapping prevVal = new MailboxValueMapping();
                // This walks the list assuming ascending write values. prevVal holds the last
                // entry at or below the target, and the first entry above the target ends the
                // loop. A tie goes to the lower entry: a target of 15 between 10 and 20 picks 10.
                foreach (MailboxValueMapping val in _valueMapping)
                {
                    if (targetValue >= (decimal)val.WriteValue)
                    {
                        prevVal = val;
                    }
                    else if (targetValue < (decimal)val.WriteValue)
                    {
                        MailboxValueMapping nextVal = val;

                        decimal nextValDifference = (decimal)nextVal.WriteValue - targetValue;
                        decimal prevValDifference = targetValue - (decimal)prevVal.WriteValue;

                        if (nextValDifference < prevValDifference)
                        {
                            bestValue = nextVal;
                        }
                        else
                        {
                            bestValue = prevVal;
                        }
                        break;
                    }
                }
            }

            return bestValue;
        }

        internal IEnumerable<MailboxValueMapping> GetMailboxValueMapping(MailboxFieldInfo mailboxInfo, uint bootValue)
        {
            var supportedValues = GetMailboxSupportedValues(mailboxInfo, bootValue);
            if (supportedValues == null)
            {
                return null;
            }

            var valueMap = new List<MailboxValueMapping>();
            foreach (var supportedValue in supportedValues)
            {
                // Each supported value maps only to its own write value.
                valueMap.Add(new MailboxValueMapping
                {
                    DisplayValue = supportedValue.DisplayValue,
                    WriteValue = supportedValue.WriteValue,
                    MappedValues = new List<uint> { supportedValue.WriteValue }
                });
            }

            // Fields 3, 1 and 2 get an entry that is shown but has no mapped values. It is
            // appended after the supported values, so it is the last entry of the returned list.
            if (mailboxInfo.Id == 3 || mailboxInfo.Id == 1 || mailboxInfo.Id == 2)
            {
                var undefinedOffsetMapping = new MailboxValueMapping
                {
                    // We want to display this to the user, but never let them select it
                    DisplayValue = Constants.TuningControlUndefinedValue,
                    WriteValue = 0,

                    MappedValues = new List<uint>()
                };
                valueMap.Add(undefinedOffsetMapping);
            }
            return valueMap;
        }
    }
}
