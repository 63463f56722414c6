/*
 * Choice sets for vCard data. PhoneTypes gives each value its own bit, so VOICE | CELL = 9 marks a
 * number as both, while the other enums number from zero.
 */
using System;

namespace Pelridex.VCard
{
#pragma warning disable 1591

    [Flags()]
    public enum PhoneTypes
    {

        None = 0,

        VOICE = 1,

        FAX = 2,

        MSG = 4,

        CELL = 8,

        PAGER = 16,
    }

    public enum HomeWorkTypes
    {

        None,

        HOME,

        WORK,
    }


    public enum LabelTypes
    {

        DOM,

        INTL,

        POSTAL,

        PARCEL,
    }

#pragma warning restore 1591
}
