/*
 * Lists three test modes; RunTest is zero, so it is the default value.
 */
namespace RalviTix;

internal enum TestMode
{
    RunTest,
    HostValidation,
    FullWrite,
}
