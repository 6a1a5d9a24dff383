namespace Bramezo.Battle;
