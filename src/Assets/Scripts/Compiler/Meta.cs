using System;
using System.Collections.Generic;
using jalledex.basicIC10Compiler.Utils;

namespace jalledex.basicIC10Compiler.Compiler
{
    public static class Meta
    {

        public const string META_PREFIX = "##Meta:";

        private static Dictionary<string, string> metaValues = new Dictionary<string, string>();
        private static Dictionary<string, ReferencedString> metaValues_References = new Dictionary<string, ReferencedString>();

        private static Dictionary<string, string> metaDefaultValues = new Dictionary<string, string>
        {
            {"author", "Basic IC10 Compiler"},
            {"immediateregisters", "11"},
            {"paginatedregisters", "5"},
            {"deferredvariablelines", "10"},
            {"useputgetstackcommands", "false"},
        };


        /*
            Removes all metadata lines from the input.
            Registers all metadata values into metaValues dictionnary.
        */
        public static List<ReferencedString> ProcessCode(string _input)
        {

            List<string> input = new List<string>(_input.Split('\n', StringSplitOptions.None));


            List<ReferencedString> output = new List<ReferencedString>();


            // Reset internal objects
            metaValues.Clear();
            metaValues_References.Clear();
            Translator.mipsFunctions_fromMeta.Clear();




            // Process all lines of code
            for (int i = 0; i < input.Count; i++)
            {
                string currentLine = input[i];



                // Clean up line
                currentLine = currentLine.Trim();


                if (currentLine.ToLower().StartsWith(META_PREFIX.ToLower()))
                {
                    // Line is a meta command.
                    // Delete everything before the prefix
                    currentLine = currentLine.Substring(META_PREFIX.Length).Trim();


                    // Cleaned line reference string
                    ReferencedString cleanedLine = new ReferencedString(
                        "",
                        ReferencedString.StringType.Comment,
                        ReferencedString.StringPriority.Important,
                        i + 1,
                        0, // We could add the offset that was removed here, but IC10 comments aren't 
                           // aren't strictly enforced to be located at the index 0 of a code line.
                        input[i].Length
                    );



                    // Can we find an equal sign in the line?
                    if (currentLine.Contains("="))
                    {
                        // Found an equal sign. Its a meta command..
                        string[] splitLine = Translator.SafeSplit(currentLine, "=");
                        string command = splitLine[0].ToLower();


                        if (command == "comment")
                        {
                            // Comment line
                            output.Add(new ReferencedString(
                                cleanedLine,
                                "# * " + splitLine[1]
                            ));
                        }
                        else if (command == "addmipswrapper")
                        {
                            // Free MIPS function with function name as value
                            string[] keyValuePair = Translator.SafeSplit(splitLine[1], ",");

                            // Register a function wrapper for the specified MIPS function
                            Translator.mipsFunctions_fromMeta[new ReferencedString(cleanedLine, keyValuePair[0].ToLower())] = keyValuePair[1];
                        }
                        else
                        {
                            // We found a potential meta value.
                            if (metaValues.ContainsKey(command))
                            {
                                ErrorMessages.Code_LogWarningFormat(ref cleanedLine, "Meta: Duplicated command '{0}' will replace previous value.", splitLine[0]);
                            }


                            metaValues[command] = splitLine[1];
                            metaValues_References[command] = cleanedLine;
                        }




                    }
                    else
                    {
                        ErrorMessages.Code_LogWarning(ref cleanedLine, "Meta: Missing '=' in instruction. Ignored command: " + currentLine);
                    }


                }
                else
                {
                    // Line is not a meta command. Add it to the output
                    output.Add(new ReferencedString(currentLine, ReferencedString.StringType.Code, ReferencedString.StringPriority.Critical, i + 1, 0, input[i].Length));
                }







            }

            return output;
        }



        /*
            Fetches the value associated with the specified key.
            Automatically converts the value to the generic type.
        */
        public static T GetMetaValue<T>(this string _key)
        {

            string outputString = null;
            _key = _key.ToLower();

            if (!metaValues.TryGetValue(_key, out outputString))
            {
                // No value was declared in code for that key. Try default values.
                metaDefaultValues.TryGetValue(_key, out outputString);
            }

            // Hopefully, we have a basic value at this point. If not, freck.
            if (outputString == null)
            {
                ErrorMessages.App_LogWarning("Meta: No value declared for : " + _key);

                return default(T);
            }


            T output;
            try
            {
                System.ComponentModel.TypeConverter typeConverter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                if (typeConverter != null)
                {
                    output = (T)typeConverter.ConvertFromString(outputString);
                }
                else
                {
                    // No typeConverter!
                    ReferencedString refStr = metaValues_References[_key];
                    ErrorMessages.Code_LogWarning(ref refStr, "Meta: Could not initialize type converter for type : " + typeof(T).ToString());
                    return default(T);
                }
            }
            catch (Exception _exception)
            {
                // Attempting type conversion has failed.
                ReferencedString refStr = metaValues_References[_key];
                ErrorMessages.Code_LogWarningFormat(ref refStr, "Meta: Unable to convert value '{0}' into a {1} for key '{2} : {3}", outputString, typeof(T).ToString(), _key, _exception.Message);
                return default(T);

            }


            return output;
        }


    }
}
