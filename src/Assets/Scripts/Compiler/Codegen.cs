/*
 * Turns a list of IC10 assembly lines held as ReferencedString entries into final output through a
 * fixed chain of static passes. GenerateFinalCode runs them in order: lower-case each instruction,
 * cut fixed-arity instructions to their argument count, restore the spelling of device property
 * names, warn about branch targets that name no label, warn about unbalanced GoSub and return use,
 * then tag each code line with its source line. Each rewriting pass builds a new list, passes
 * non-Code entries through untouched and rejoins code tokens with single spaces.
 * AddAliasesDeclarations is called separately and prepends alias lines built from the pin aliases
 * recorded in Addresser. Apart from a logging switch, the class keeps no state; it reads static
 * data from Addresser, Optimizer and Translator.
 */
using jalledex.basicIC10Compiler.Utils;
using System.Collections.Generic;
using static jalledex.basicIC10Compiler.Utils.ReferencedString;

namespace jalledex.basicIC10Compiler.Compiler
{
    public static class Codegen
    {
        /// <summary>
        /// Only gates the replacement-count message written by CorrectDevicesVariables; no other
        /// pass reads it.
        /// </summary>
        static bool LOG_ENABLED = false;
        /// <summary>
        /// Generate the final assembly code for IC10.
        /// </summary>
        public static List<ReferencedString> GenerateFinalCode(List<ReferencedString> _inputCode)
        {
            //first, bring all functions to the same case.
            _inputCode = LowerCaseFunctions(_inputCode);
            //Then, check the validity of arguments for each function.
            _inputCode = CorrectArguments(_inputCode);
            //Then, look for devices variables, and check they are right. 
            _inputCode = CorrectDevicesVariables(_inputCode);

            // CheckLabels only emits warnings and returns the same list it received, so this
            // assignment keeps the chain uniform without changing the lines.
            _inputCode = CheckLabels(_inputCode);

            // Inspects no line, only Translator's static values, so it reports and never alters
            // the output.
            CheckGoSubAndReturnCalls();

            // Must stay last: the appended "#l.N" token would otherwise be read as an argument,
            // and CorrectArguments would cut it off lines such as "move r0 5 #l.12".
            _inputCode = AddCodeLineReferences(_inputCode);
            // The list returned here is passed on to AddAliasesDeclarations by other code.
            return _inputCode;
        }
        /// <summary>
        /// Add the declarations of the pin aliases that have been used at the start of the code.
        /// </summary>
        public static List<ReferencedString> AddAliasesDeclarations(List<ReferencedString> _inputCode)
        {
            // Returns the caller's own list instance, not a copy, when no alias was recorded.
            if (Addresser.usedPinAliases.Count == 0)
            {
                //No aliases have been used. A line.6 could have been used though, which is correct.
                return _inputCode;
            }
            //Add the declaration header.
            List<ReferencedString> newInput = new List<ReferencedString>();
            // The header is a Comment entry with Debug priority, so later code can treat it
            // differently from the alias lines.
            newInput.Add(new ReferencedString("# Switch on-off and see the pin's names", StringType.Comment, StringPriority.Debug));
            //Then, add all aliases declarations.
            foreach (KeyValuePair<string, string> aliasDeclaration in Addresser.usedPinAliases)
            {
                // The entry's value is written first and its key second, so a key "d0" with value
                // "Sensor" gives "alias Sensor d0"; the dictionary's enumeration order sets the
                // order of the lines.
                newInput.Add(new ReferencedString(string.Format("alias {0:40} {1}", aliasDeclaration.Value, aliasDeclaration.Key), StringType.Code, StringPriority.Helpful));
            }
            //then, add a yield.
            newInput.Add(new ReferencedString("yield", StringType.Code, StringPriority.Optional));

            // The original lines follow the header, the alias lines and the yield, in their
            // original order.
            foreach (ReferencedString str in _inputCode)
            {
                newInput.Add(str);
            }
            return newInput;
        }

        /// <summary>
        /// Look for devices variables, and check they are right.
        /// </summary>
        private static List<ReferencedString> CorrectDevicesVariables(List<ReferencedString> _inputCode)
        {
            // Instruction names whose later tokens are scanned for property names; the first token
            // is lowered and trimmed before the lookup.
            List<ReferencedString> newInput = new List<ReferencedString>();
            List<string> devicesVariables = new List<string>()
            {
                "l" ,
                "lr",
                "ls",
                "lb",
                "lbn",
                "s",
                "sb",
                "sbn"
            };
            // Holds the spelling each property must have in the output; a token that equals one of
            // these ignoring case is replaced by it.
            List<string> deviceProperties = new List<string>()
            {
                "Setting",
                "Lock",
                "Pressure",
                "RatioPollutant",
                "RatioNitrousOxide",
                "RatioVolatiles",
                "Temperature",
                "Open",
                "On",
                "Mode",
                "PrefabHash",
                "Quantity",
                "Output",
                "Activate",
                "Horizontal",
                "Vertical",
                "SettingInput",
                "RecipeHash",
                "Reagents",
                "TemperatureOutput",
                "PressureOutput",
                "SignalStrength",
                "OccupantHash",
                "Occupied",
                "Idle",
                "Ratio",
                "Contents",
                "Content",
                "Required",
                "Recipe",
                "Average",
                "Sum",
                "Minimum",
                "Maximum",
                "Acceleration",
                "Activate",
                "AirRelease",
                "AutoLand",
                "AutoShutOff",
                "Average",
                "Bpm",
                "BurnTimeRemaining",
                "Channel0",
                "Channel1",
                "Channel2",
                "Channel3",
                "Channel4",
                "Channel5",
                "Channel6",
                "Channel7",
                "Charge",
                "ChargeRatio",
                "Class",
                "ClearMemory",
                "CollectableGoods",
                "Color",
                "Combustion",
                "CombustionInput",
                "CombustionInput2",
                "CombustionLimiter",
                "CombustionOutput",
                "CombustionOutput2",
                "CompletionRatio",
                "ContactTypeId",
                "CurrentResearchPodType",
                "Damage",
                "DestinationCode",
                "DryMass",
                "Efficiency",
                "ElevatorLevel",
                "ElevatorSpeed",
                "EnvironmentEfficiency",
                "Error",
                "ExportCount",
                "ExportQuantity",
                "ExportSlotHash",
                "ExportSlotOccupant",
                "FilterType",
                "Filtration",
                "Flush",
                "ForceWrite",
                "Fuel",
                "Growth",
                "Harvest",
                "Health",
                "Horizontal",
                "HorizontalRatio",
                "Idle",
                "ImportCount",
                "ImportQuantity",
                "ImportSlotHash",
                "ImportSlotOccupant",
                "InterrogationProgress",
                "LineNumber",
                "Lock",
                "ManualResearchRequiredPod",
                "Mass",
                "Mature",
                "MaxQuantity",
                "Maximum",
                "MineablesInQueue",
                "MineablesInVicinity",
                "Minimum",
                "MinimumWattsToContact",
                "Mode",
                "NextWeatherEventTime",
                "None",
                "OccupantHash",
                "Occupied",
                "On",
                "Open",
                "OperationalTemperatureEfficiency",
                "Output",
                "Plant",
                "PlantEfficiency1",
                "PlantEfficiency2",
                "PlantEfficiency3",
                "PlantEfficiency4",
                "PlantGrowth1",
                "PlantGrowth2",
                "PlantGrowth3",
                "PlantGrowth4",
                "PlantHash1",
                "PlantHash2",
                "PlantHash3",
                "PlantHash4",
                "PlantHealth1",
                "PlantHealth2",
                "PlantHealth3",
                "PlantHealth4",
                "PositionX",
                "PositionY",
                "PositionZ",
                "Power",
                "PowerActual",
                "PowerGeneration",
                "PowerPotential",
                "PowerRequired",
                "PrefabHash",
                "Pressure",
                "PressureAir",
                "PressureEfficiency",
                "PressureExternal",
                "PressureInput",
                "PressureInput2",
                "PressureInternal",
                "PressureOutput",
                "PressureOutput2",
                "PressureSetting",
                "PressureWaste",
                "Progress",
                "Quantity",
                "Ratio",
                "RatioCarbonDioxide",
                "RatioCarbonDioxideInput",
                "RatioCarbonDioxideInput2",
                "RatioCarbonDioxideOutput",
                "RatioCarbonDioxideOutput2",
                "RatioLiquidCarbonDioxide",
                "RatioLiquidCarbonDioxideInput",
                "RatioLiquidCarbonDioxideInput2",
                "RatioLiquidCarbonDioxideOutput",
                "RatioLiquidCarbonDioxideOutput2",
                "RatioLiquidNitrogen",
                "RatioLiquidNitrogenInput",
                "RatioLiquidNitrogenInput2",
                "RatioLiquidNitrogenOutput",
                "RatioLiquidNitrogenOutput2",
                "RatioLiquidNitrousOxide",
                "RatioLiquidNitrousOxideInput",
                "RatioLiquidNitrousOxideInput2",
                "RatioLiquidNitrousOxideOutput",
                "RatioLiquidNitrousOxideOutput2",
                "RatioLiquidOxygen",
                "RatioLiquidOxygenInput",
                "RatioLiquidOxygenInput2",
                "RatioLiquidOxygenOutput",
                "RatioLiquidOxygenOutput2",
                "RatioLiquidPollutant",
                "RatioLiquidPollutantInput",
                "RatioLiquidPollutantInput2",
                "RatioLiquidPollutantOutput",
                "RatioLiquidPollutantOutput2",
                "RatioLiquidVolatiles",
                "RatioLiquidVolatilesInput",
                "RatioLiquidVolatilesInput2",
                "RatioLiquidVolatilesOutput",
                "RatioLiquidVolatilesOutput2",
                "RatioNitrogen",
                "RatioNitrogenInput",
                "RatioNitrogenInput2",
                "RatioNitrogenOutput",
                "RatioNitrogenOutput2",
                "RatioNitrousOxide",
                "RatioNitrousOxideInput",
                "RatioNitrousOxideInput2",
                "RatioNitrousOxideOutput",
                "RatioNitrousOxideOutput2",
                "RatioOxygen",
                "RatioOxygenInput",
                "RatioOxygenInput2",
                "RatioOxygenOutput",
                "RatioOxygenOutput2",
                "RatioPollutant",
                "RatioPollutantInput",
                "RatioPollutantInput2",
                "RatioPollutantOutput",
                "RatioPollutantOutput2",
                "RatioSteam",
                "RatioSteamInput",
                "RatioSteamInput2",
                "RatioSteamOutput",
                "RatioSteamOutput2",
                "RatioVolatiles",
                "RatioVolatilesInput",
                "RatioVolatilesInput2",
                "RatioVolatilesOutput",
                "RatioVolatilesOutput2",
                "RatioWater",
                "RatioWaterInput",
                "RatioWaterInput2",
                "RatioWaterOutput",
                "RatioWaterOutput2",
                "Reagents",
                "RecipeHash",
                "ReferenceId",
                "RequestHash",
                "RequiredPower",
                "ReturnFuelCost",
                "Rpm",
                "Seeding",
                "Setting",
                "SettingInput",
                "SettingOutput",
                "SignalID",
                "SignalStrength",
                "SizeX",
                "SizeY",
                "SizeZ",
                "SolarAngle",
                "SolarIrradiance",
                "SortingClass",
                "SoundAlert",
                "Stress",
                "TargetPadIndex",
                "TargetX",
                "TargetY",
                "TargetZ",
                "Temperature",
                "TemperatureDifferentialEfficiency",
                "TemperatureExternal",
                "TemperatureInput",
                "TemperatureInput2",
                "TemperatureOutput",
                "TemperatureOutput2",
                "TemperatureSetting",
                "Throttle",
                "Thrust",
                "ThrustToWeight",
                "Time",
                "TimeToDestination",
                "TotalMoles",
                "TotalMolesInput",
                "TotalMolesInput2",
                "TotalMolesOutput",
                "TotalMolesOutput2",
                "VelocityMagnitude",
                "VelocityRelativeX",
                "VelocityRelativeY",
                "VelocityRelativeZ",
                "Vertical",
                "VerticalRatio",
                "Volume",
                "VolumeOfLiquid",
                "WattsReachingContact",
                "Weight",
                "WorkingGasEfficiency"
            };
            // Counts token replacements and is used only for the log message below.
            int count = 0;
            for (int i_codeLine = 0; i_codeLine < _inputCode.Count; i_codeLine++)
            {
                // The split happens before the type check, so non-Code lines are split too even
                // though their tokens are never used.
                string[] brutContent = Translator.SafeSplit(_inputCode[i_codeLine].text, " ");
                // Comments, labels and errors are copied as they are, keeping their place in the
                // list.
                if (_inputCode[i_codeLine].type != StringType.Code)
                {
                    newInput.Add(_inputCode[i_codeLine]);
                    continue;
                }
                // For example "l r0 d0 temperature" matches on "l" and is rewritten to "l r0 d0
                // Temperature".
                if (devicesVariables.Contains(brutContent[0].ToLower().Trim()))
                {
                    // Starts at 1 so the instruction itself is never rewritten; register and
                    // device tokens change only if they equal a property name.
                    for (int i_term = 1; i_term < brutContent.Length; i_term++)
                    {
                        // The scan does not stop on a match, so a name listed twice is matched
                        // twice; both matches write the same spelling.
                        foreach (string deviceProperty in deviceProperties)
                        {
                            if (brutContent[i_term].ToLower().Trim() == (deviceProperty.ToLower().Trim()))
                            {
                                // Uses the stored spelling, which is what makes the comparison
                                // case-insensitive but the output exact.
                                brutContent[i_term] = deviceProperty.Trim();
                                count++;
                            }
                        }
                    }
                }
                // Every Code line is rebuilt, matched or not, so its tokens are rejoined with
                // single spaces and the result trimmed.
                newInput.Add(new ReferencedString(_inputCode[i_codeLine], string.Join(" ", brutContent).Trim()));
            }
            if (LOG_ENABLED)
            {
                ErrorMessages.App_LogFormat("Codegen: {0} device variables checked.", count);
            }
            return newInput;
        }

        /// <summary>
        /// Drop the arguments beyond the expected count for the functions that have a fixed number of arguments.
        /// </summary>
        private static List<ReferencedString> CorrectArguments(List<ReferencedString> _inputCode)
        {
            //This dictionary's value is the number of arguments this function has.
            List<ReferencedString> newInput = new List<ReferencedString>();

            // Maps an instruction to its argument count; the instruction token plus that many
            // arguments are kept and any extra tokens are dropped.
            Dictionary<string, int> argumentsCount = new Dictionary<string, int>()
            {
                {"move", 2},
                {"push", 1},
                {"put", 3},
                {"jal", 1}, //'jal' usually don't use block.
                {"define", 2},
            };
            // Same single pass as the other rewriting passes: non-Code lines are appended
            // unchanged and Code lines are rebuilt.
            for (int i_codeLine = 0; i_codeLine < _inputCode.Count; i_codeLine++)
            {
                string[] brutContent = Translator.SafeSplit(_inputCode[i_codeLine].text, " ");
                if (_inputCode[i_codeLine].type != StringType.Code)
                {
                    //not code, just append it.
                    newInput.Add(_inputCode[i_codeLine]);
                    continue;
                }
                // LowerCaseFunctions has already lowered the first token; lowering again keeps
                // this lookup correct if the passes are called on their own.
                string function = brutContent[0].Trim().ToLower();
                // Instructions not in the map keep all their tokens.
                if (argumentsCount.ContainsKey(function))
                {
                    // Index 0 holds the instruction, hence count + 1 slots: "move r0 5 r1" becomes
                    // "move r0 5". The line must carry at least that many tokens, because the copy
                    // below indexes brutContent directly.
                    string[] completedContent = new string[argumentsCount[function]+1];
                    for (int i = 0; i < argumentsCount[function]+1; i++)
                    {
                        completedContent[i] = brutContent[i];
                    }
                    brutContent = completedContent;
                }
                // Truncated or not, the line is rejoined from its tokens.
                newInput.Add(new ReferencedString(_inputCode[i_codeLine], string.Join(" ", brutContent).Trim()));
            }
            return newInput;
        }


        /// <summary>
        /// Bring all the functions name to the same case (all lower).
        /// </summary>
        private static List<ReferencedString> LowerCaseFunctions(List<ReferencedString> _inputCode)
        {
            // Only the first token of each Code line changes; arguments keep their case.
            List<ReferencedString> newInput = new List<ReferencedString>();
            for (int i_codeLine = 0; i_codeLine < _inputCode.Count; i_codeLine++)
            {
                string[] brutContent = Translator.SafeSplit(_inputCode[i_codeLine].text, " ");
                if (_inputCode[i_codeLine].type != StringType.Code)
                {
                    //not code, just append it.
                    newInput.Add(_inputCode[i_codeLine]);
                    continue;
                }
                // Lowering the instruction here lets later passes compare first tokens against
                // lower-case names.
                brutContent[0] = brutContent[0].ToLower();

                // Compared after lowering, so "SUB0" and "Sub0" are renamed as well: "SUB0 r0 r1
                // r2" becomes "sub r0 r1 r2".
                if (brutContent[0] == "sub0")
                {
                    brutContent[0] = "sub";
                }
                newInput.Add(new ReferencedString(_inputCode[i_codeLine], string.Join(" ", brutContent).Trim()));
            }
            return newInput;
        }

        /// <summary>
        /// Check lines that references a label (j,jal,beqz,etc...), and verify that those labels exist.
        /// </summary>
        private static List<ReferencedString> CheckLabels(List<ReferencedString> _inputCode)
        {
            // First pass: collects every declared label name before any reference is checked, so a
            // jump forward to a label declared later is not reported.
            HashSet<string> labelReferences = new HashSet<string>();
            // Seeded so that a jump whose target token is "ra" is never reported as a missing
            // label.
            labelReferences.Add("ra");
            for (int i_codeLine = 0; i_codeLine < _inputCode.Count; i_codeLine++)
            {
                // This pass skips lines by their text starting with '#', while the checking pass
                // below skips entries by their Comment type.
                if (_inputCode[i_codeLine].text.StartsWith("#")) continue;
                string[] brutContent = Translator.SafeSplit(_inputCode[i_codeLine].text, " ");
                // A label declaration is a first token ending in ':', such as "loop:", which is
                // stored as "loop".
                if (brutContent[0].EndsWith(":"))
                {
                    // Replace removes every colon in the token, not only the trailing one.
                    labelReferences.Add(brutContent[0].Replace(":", "").Trim());
                }
            }
            // Maps an instruction to the index of the token that holds its jump target.
            Dictionary<string, int> referencingFunctions = new Dictionary<string, int>();
            foreach (var item in Optimizer.inverseBranchFunction)
            {
                // Every value of Optimizer.inverseBranchFunction takes its target from index 3,
                // the fourth token, as in "beq r0 r1 loop". Dictionary.Add throws on a repeated
                // key, so these values must differ from one another and from the three names added
                // below.
                referencingFunctions.Add(item.Value.Trim().ToLower(), 3);
            }
            referencingFunctions.Add("jal", 1);
            referencingFunctions.Add("j", 1);
            // For "beqz r0 loop" the target "loop" sits at index 2.
            referencingFunctions.Add("beqz", 2);

            // Second pass: checks the target token of every branch or jump line against the labels
            // collected above.
            for (int i = 0; i < _inputCode.Count; i++)
            {
                if (_inputCode[i].type == StringType.Comment) continue;

                string[] brutContent = Translator.SafeSplit(_inputCode[i].text, " ");
                // Label declarations are not references, so they are not checked.
                if (brutContent[0].EndsWith(":")) continue;
                int argument = 0;
                // Only listed instructions are checked; the lowered first token is the key, while
                // the target token keeps its case.
                if(referencingFunctions.TryGetValue(brutContent[0].Trim().ToLower(), out argument))
                {
                    // A plain integer target is accepted without a lookup. The target index must
                    // exist in the line, because brutContent is indexed directly.
                    if(!int.TryParse(brutContent[argument], out int result))
                    {
                        // HashSet uses the default case-sensitive comparer, so "j Loop" is
                        // reported when only "loop:" is declared.
                        if (!labelReferences.Contains(brutContent[argument]))
                        {
                            // Copied to a local because the call takes the line by ref, which
                            // needs a variable rather than a list element.
                            ReferencedString lineWarned = _inputCode[i];
                            ErrorMessages.Code_LogWarningFormat(ref lineWarned, "Codegen: Cannot find label {0}. Check if it has been declared!", brutContent[argument]);
                        }
                    }
                }
            }
            // The list is returned unchanged; this pass only warns and never removes or edits a
            // line.
            return _inputCode;
        }
        /// <summary>
        /// Check if there is GoSub commands, and if so, if return commands have been used in the subroutines.
        /// </summary>
        public static void CheckGoSubAndReturnCalls()
        {
            // Compares the two Translator values with != only; any difference produces the
            // warning, and equal values produce nothing.
            if (Translator.RoutineSPVar_used != Translator.RoutineSPVar_returnDone)
            {
                ErrorMessages.App_LogWarning("Codegen: 'GoSub' command has been used, but there is no 'return' command in the sub-routines. Check it to avoid overflow !");
            }
        }

        /// <summary>
        /// Add a line reference at the end of each lines, if they are code or error.
        /// </summary>
        private static List<ReferencedString> AddCodeLineReferences(List<ReferencedString> _inputCode)
        {
            // Every line of a known type keeps its position; only Code lines gain text.
            List<ReferencedString> newInput = new List<ReferencedString>();

            for (int i_codeLine = 0; i_codeLine < _inputCode.Count; i_codeLine++)
            {
                switch (_inputCode[i_codeLine].type)
                {
                    // For example "move r0 5" with lineRef 12 becomes "move r0 5 #l.12"; the '#'
                    // turns the tag into a comment at the end of the line.
                    case StringType.Code:
                        //add a reference at the end of each line.
                        newInput.Add(new ReferencedString(_inputCode[i_codeLine], string.Format("{0} #l.{1}", _inputCode[i_codeLine].text, _inputCode[i_codeLine].lineRef)));
                        break;
                    // Labels, errors and comments are not tagged and are copied as they are.
                    case StringType.Label:
                    case StringType.Error:
                    case StringType.Comment:
                        //nothing to do for an error or a comment, add it and just continue.
                        newInput.Add(_inputCode[i_codeLine]);
                        break;
                    // Any other type is only warned about and is not added, so that line is
                    // missing from the returned list.
                    default:
                        ReferencedString lineAdded = _inputCode[i_codeLine];
                        ErrorMessages.Code_LogWarning(ref lineAdded, "Codegen: Undefined type for line " + _inputCode[i_codeLine].type.ToString());
                        break;
                }
            }
            return newInput;
        }
    }
}
