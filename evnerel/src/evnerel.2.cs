namespace evnerel
{
/// <summary>
/// Explicit values are fixed so codes stay stable across the interface.
/// </summary>
public enum stakey
{ 
  unk = 0,
  bas = 1,
  supbas = 2,
  low = 3,
  upr = 4,
  fix = 5,
  inf = 6
}

public enum streamtype
{ 
  log = 0,
  msg = 1,
  err = 2,
  wrn = 3
}

public enum variabletype
{ 
  type_cont = 0,
  type_int = 1
}

public enum xmlwriteroutputtype
{ 
  row = 0,
  col = 1
}
}
