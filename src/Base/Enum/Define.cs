/*
 * Enumerations shared across the program, grouped into two namespaces. They cover log message
 * kinds and schedule settings: once or repeating, daily, weekly or monthly, with weekday and month
 * values. They also cover reference multiplicity, query roles, AND/OR joins, file sort keys, call
 * results, HTTP body formats and encodings. The rest name converter kinds, source server types,
 * file encodings, change detection and comparison operators.
 */
using System;

namespace SQLServer2MongoDb.Base.Enum
{
    public enum LogTypeEnum
    {
        Success,
        Normal,
        Error,
        Info,
    }

    public enum OccursFrequencyTypeEnum
    {
        OccursOnceAt,
        OccursEvery,
    }

    public enum FrequencyTypeEnum
    {
        Dialy,
        Weekly,
        Monthly,
    }

    /// <summary>
    /// Each day is a distinct single bit starting at value 2, so several days fit in one int mask,
    /// e.g. Monday | Friday = 2 | 32 = 34.
    /// </summary>
    public enum FrequencyWeeklyEnum
    {
        Monday = 0b00000010,
        Tuesday = 0b00000100,
        Wednesday = 0b00001000,
        Thursday = 0b00010000,
        Friday = 0b00100000,
        Saturday = 0b01000000,
        Sunday = 0b10000000,
    }

    /// <summary>
    /// Each month is a distinct single bit, so a set of months can be OR'd into one mask, e.g.
    /// January | March = 2 | 8 = 10.
    /// </summary>
    public enum FrequencyMonthlyEnum
    {
        January = 0b000000000010,
        February = 0b000000000100,
        March = 0b000000001000,
        April = 0b000000010000,
        May = 0b000000100000,
        June = 0b000001000000,
        July = 0b000010000000,
        August = 0b001000000000,
        September = 0b010000000000,
        October = 0b100000000000,
        November = 0b1000000000000,
        December = 0b10000000000000,
    }

    public enum ReferencesTypeEnum
    {
        OneToOne,
        OneToMany,
    }

    public enum QueryTypeEnum
    {
        Main,
        Sub,
        Data,
    }

    public enum SQLOperatorEnum
    {
        AND,
        OR
    }

    public enum SortFileByEnum
    {
        NAME,
        CREATE_TIME,
        UPDATE_TIME
    }
}

namespace SQLServer2MongoDb.Base
{
    public enum RESULT_ENUM
    {
        RS_OK,
        RS_FAIL,
        RS_FAILED_NOT_LOGIN,
        RS_EXCEPTION,
        RS_TIMEOUT
    }

    public enum HTTP_CONTENT_TYPE
    {
        JSON,
        FORM_DATA,
        FORM_URLENCODED
    }

    public enum HTTP_CONTENT_ENCODING
    {
        UTF8,
        ASCII,
        SHIFT_JIS,
    }
}

namespace SQLServer2MongoDb.Base.Enum
{
    public enum ConverterMethodTypeEnum
    {
        NORMAL_FUNCTION_CONVERTER,
        CUSTOM_COLUMN_FUNCTION_CONVERTER,
        SUB_QUERY_FUNCTION_CONVERTER,
    }

    public enum ServerTypeEnum
    {
        SQLServer,
        Oracle,
        Excel,
        CSV,
        API
    }

    public enum ConvertFieldValueTypeEnum
    {
        Function,
        SubQuery,
    }

    public enum FileEncodingEnum
    {
        UTF8,
        UTF16,
        ASCII,
        ShiftJIS
    }

    public enum ConverterCheckChangeType
    {
        None,
        Insert,
        Update,
    }

    public enum OrderOperatorEnum
    {
        Greater,
        GreaterOrEqual,
        Equal,
    }
}
