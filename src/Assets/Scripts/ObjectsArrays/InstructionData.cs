namespace jalledex.basicIC10Compiler.ObjectsArrays
{
    /*
        Stationeers' instruction.xml: one a script folder, read with XmlSerializer.
    */
    public class InstructionData
    {
        public string Instructions;
    }
}
