/*
 * A plain list of reflection member records with no added behaviour.
 */
using System.Collections.Generic;
using System.Reflection;

using String_Utilities;


namespace NordeVik
{
    public class MemberList : List<MemberInfo>
    {
        public MemberList() : base() { }
    }
}
