/*
 * ValidateCondition takes no input and returns a set of distinct strings.
 */
using System.Collections.Generic;

namespace TAInstaller.Interfaces
{
    internal interface IConditionValidator
    {
        HashSet<string> ValidateCondition(); 
    }
}
