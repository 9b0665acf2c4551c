/*
 * Holds two mutable lists, one of file extensions and one of ProgIds.
 */
namespace Lanrora.Install;

using System;
using System.Collections.Generic;

public class RegistryItemAccumulator
{
    public readonly IList<String> Extensions = new List<String>();
    public readonly IList<String> ProgIds = new List<String>();
}
