using System;

namespace garmeTo
{
    public static class ModulService
    {
    }
}
