namespace DrateVik
{
    public static class DrateVikDef
    {
    }
}

