/*
 * Converts raw ATA field values into the numbers shown to users, and builds for a field the list
 * of display and write value pairs a control can take. GetAtaSupportedValues calls
 * GetConvertedValue to fill each pair's display value, so both methods must agree on each field's
 * scale.
 */
using System;
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
    public class AtaValueConversion
    {
        // Dictionary of ATA fields that require conversion.  No need to specify
        // every field.  No entry = no conversion.
        public Dictionary<AtaFieldId, decimal> AtaMultipliers { get; private set; }
        
        public AtaValueConversion()
        {
           AtaMultipliers = new Dictionary<AtaFieldId, decimal>();
           // Only PowerStatus is scaled; any field absent from this dictionary gets a multiplier
           // of 1.
           AtaMultipliers.Add(AtaFieldId.PowerStatus, 25M);
        }

        // Use this method to convert a value according to its stored multiplier.
        // If there is not multiplier for the this field, value is returned unchanged.
        public decimal GetConvertedValue(AtaFieldId id, decimal value)
        {
            decimal multiplier = 1.0M;
            if (AtaMultipliers.ContainsKey(id))
            {
                multiplier = AtaMultipliers[id];
            }

            switch (id)
            {
                case AtaFieldId.PowerStatus:
                    // Raw 0 becomes 400 and raw 8 becomes 8 * 25 + 400 = 600, so each raw step
                    // adds 25.
                    return (value * multiplier) + 400;
                case AtaFieldId.OperationalControl:
                    // OperationalControl ignores the multiplier and maps raw 0, 1 and 2 to fixed
                    // values; any other raw value yields 0.
                    if(value == 0)
                    {
                        return 83.0M;
                    }
                    else if(value == 1)
                    {
                        return 100.0M;
                    }
                    else if(value == 2)
                    {
                        return 105.0M;
                    }
                    return 0;
                default:
                    return (value * multiplier);
            }
            
        }

        // Generates a set of supported values for a field.  If the field has no
        // explicit value mapping, one is generated and returned here in its place.
        public List<AtaSupportedValue> GetAtaSupportedValues(AtaFieldInfo ata)
        {
            Contract.Assert(ata != null, "ATA field info must not be null");

            List<AtaSupportedValue> supportedValues = new List<AtaSupportedValue>();
            if (ata != null)
            {
                var min = 0M;
                // The default range covers every value the field's bit length can hold; a 3-bit
                // field, for example, gives 0 to 7.
                var max = (decimal)(Math.Pow(2, ata.Length) - 1);
                switch (ata.Id)
                {
                    case AtaFieldId.PowerStatus:
                        max = 8.0M;
                        // Yields nine pairs, write values 0 to 8 with display values 400 to 600.
                        for (decimal i = min; i <= max; i++)
                        {
                            supportedValues.Add(new AtaSupportedValue()
                            {
                                DisplayValue = GetConvertedValue(AtaFieldId.PowerStatus, i),
                                WriteValue = (ulong)i,
                                ReadOnly = false
                            });
                        }
                        return supportedValues;

                    case AtaFieldId.LongCommand:
                        // LongCommand narrows the range to 0 to 2, then breaks out of the switch
                        // into the generic loop below.
                        max = 2;
                        break;

                    case AtaFieldId.OperationalControl:
                        min = 0;
                        max = 1;

                        for (ulong i = 0; (decimal)i < min; i++)
                        {
                            supportedValues.Add(new AtaSupportedValue()
                            {
                                DisplayValue = 0,
                                WriteValue = i,
                                ReadOnly = true
                            });
                        }

                        // Write 0 displays 83 and write 1 displays 100, matching the table in
                        // GetConvertedValue; raw 2 is not offered here.
                        supportedValues.Add(new AtaSupportedValue()
                        {
                            DisplayValue = 83.0M,
                            WriteValue = (ulong)min,
                            ReadOnly = false
                        });

                        supportedValues.Add(new AtaSupportedValue()
                        {
                            DisplayValue = 100.0M,
                            WriteValue = (ulong)max,
                            ReadOnly = false
                        });

                        return supportedValues;
               }

               // Display values go through GetConvertedValue, so a field with no multiplier shows
               // its raw value unchanged.
               for (decimal i = min; i <= max; i++)
               {
                  supportedValues.Add(new AtaSupportedValue()
                  {
                     DisplayValue = GetConvertedValue(ata.Id, i),
                     WriteValue = (ulong)i,
                     ReadOnly = false
                  });
               }
            }

            // When ata is null the list is returned empty.
            return supportedValues;
        }
    }
}
