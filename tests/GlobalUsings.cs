global using System;
global using System.Collections.Generic;
global using RiskOfInvincible.Survivors.Invincible;
global using RiskOfInvincible.Totems;
global using RiskOfInvincible.Visuals;
global using Xunit;
global using static Xunit.Assert;
