/*
 * Lists the three parameter kinds a service declares: inputs, outputs and result-set columns.
 */
namespace com.Evvavio.TCA
{
    public enum ParamUsage { IN, OUT, RSET };

}
