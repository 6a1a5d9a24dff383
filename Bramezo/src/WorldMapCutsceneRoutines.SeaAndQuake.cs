/*
 * Runs a set of world-map cutscene tasks, each a singleton IWorldMapTask whose Init and Update get
 * the shared WorldMapCutscene and the task's own WorldMapTaskSlot. Each method first hands Expect
 * a label and a list of address and word pairs for map.Program, and most rates, thresholds,
 * emitter groups and sound ids are then read from that program at fixed addresses. Slot words 40,
 * 44 and 48 hold positions scaled by 4096, which are shifted right by 12 into instance
 * coordinates. slot.Phase, slot.Frames and slot.Message carry each task's progress and signals,
 * while QuakeDirector walks halfword tables of phases and waits to fire emitters, sounds and
 * messages that the other tasks react to.
 */
using System.IO;
using Bramezo.Battling;

namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
	public sealed partial class Descent : IWorldMapTask
	{
		public static readonly Descent Instance = new Descent();

		/// <summary>
		/// Part table passed to TurnParts each frame; every IdOperand from 1 to 13 appears exactly
		/// once, paired with an Id from 0 to 3.
		/// </summary>
		private static readonly (uint Component, int IdOperand, int Id)[] Copies =
		[
			(2147982500u, 3, 3), (2147982564u, 2, 3), (2147982628u, 1, 3),
			(2147982700u, 5, 2), (2147982764u, 4, 2),
			(2147982836u, 12, 0), (2147982900u, 8, 0), (2147982964u, 10, 0), (2147983028u, 6, 0),
			(2147983100u, 13, 1), (2147983164u, 9, 1), (2147983228u, 11, 1), (2147983292u, 7, 1),
		];
		/// <summary>
		/// Moves instance 0 through five phases and rebuilds its position, camera target, part
		/// turns and rotation matrix on every call, whatever the phase; it always returns 1.
		/// </summary>
		public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			var program = map.Program;
			// Shorthand for reading a signed value from the program at an address; nearly every
			// step size, threshold and emitter group below comes through it.
			int B(long address) => Signed(program, address);
			Expect(program, "descent update",
				(2147981228L, 744620037u), (2147981252L, 2351102896u), (2147981316L, 201466968u),
				(2147981336L, 2921463852u), (2147981356L, 2921463856u), (2147981372L, 2892103680u),
				(2147981384L, 4526122u), (2147981412L, 2921529404u), (2147981424L, 2787246112u),
				(2147981420L, 201466968u), (2147981468L, 2787246114u), (2147981520L, 201466968u),
				(2147981536L, 201466968u), (2147981572L, 201467186u), (2147981600L, 2789343256u),
				(2147981604L, 2789408796u), (2147981624L, 2921463852u), (2147981636L, 2921529404u),
				(2147981652L, 2921463856u), (2147981668L, 2892103680u), (2147981680L, 4460586u),
				(2147981704L, 2921791552u), (2147981712L, 201466968u), (2147981716L, 2787246112u),
				(2147981808L, 201466968u), (2147981824L, 201466968u), (2147981848L, 2789343256u),
				(2147981852L, 2789408796u), (2147981876L, 2921463856u), (2147981896L, 2894200832u),
				(2147981912L, 2921463872u), (2147981920L, 4395050u), (2147981940L, 2787311650u),
				(2147981948L, 201467186u), (2147981952L, 2787246112u), (2147981960L, 201481692u),
				(2147981992L, 2789343256u), (2147981996L, 2789408796u), (2147982020L, 2921463856u),
				(2147982040L, 2894200832u), (2147982060L, 2787311650u), (2147982072L, 2921463872u),
				(2147982080L, 201481692u), (2147982104L, 2787246112u), (2147982128L, 2787115012u),
				(2147982184L, 201467186u), (2147982188L, 2789343232u), (2147982192L, 201477333u),
				(2147982216L, 2892103688u), (2147982232L, 2892103692u), (2147982248L, 2892103696u),
				(2147982272L, 2896297984u), (2147982308L, 4395041u), (2147982316L, 809635839u),
				(2147982348L, 809635839u), (2147982388L, 2791440546u), (2147982400L, 2791440554u),
				(2147982420L, 2791440562u), (2147982436L, 2791440572u), (2147982432L, 201402955u),
				(2147982444L, 201402955u), (2147982456L, 201402955u), (2147982468L, 201402955u),
				(2147983352L, 201402955u), (2147983356L, 612630552u), (2147983388L, 2892234784u));
			Table(program, "descent", 2147941296L, 2147981268u, 2147981472u, 2147981760u, 2147981976u, 2147982108u);
			var gem = map.Instances[0];
			// Two reads combined into one threshold, the first in the upper 16 bits and the second
			// in the lower; for example, reads of 2 and 0x8000 give 0x28000.
			int end = Unsigned(program, 2147981364L, 15) << 16 | Unsigned(program, 2147981380L, 13);
			switch (slot.Phase)
			{
				// Rise phase: word 44 climbs by a fixed step each frame, and word 48 and Window[2]
				// move together by another fixed step, so the camera window tracks the instance.
				case 0:
					var raise = Units(slot);
					Emit(map, B(2147981268L), raise);
					int heightStep = B(2147981328L);
					slot.Word(44, slot.Word(44) + B(2147981332L));
					slot.Word(48, slot.Word(48) + heightStep);
					map.Window[2] += heightStep;
					// Once the rise reaches the threshold, word 60 is seeded with the starting
					// rate for the next phase, a sound starts and Frames is loaded for the emitter
					// countdown in phase 1.
					if (slot.Word(44) >= end)
					{
						slot.Word(60, B(2147981408L));
						slot.Phase++;
						Emit(map, B(2147981396L), raise);
						map.Call(SoundStart, (int)Unsigned(program, 2147981456L, 13));
						slot.Frames = (short)B(2147981460L);
					}
					break;
				// Shake phase: word 44 keeps climbing, but by word 60, which itself grows each
				// frame, so the climb accelerates while the instance spins about X and Z.
				case 1:
					var shake = Units(slot);
					Emit(map, B(2147981472L), shake);
					Emit(map, B(2147981528L), shake);
					// Frames is decremented on every call in this phase, so once it reaches zero
					// the emitter stop call is made again on each later frame of the phase.
					if (--slot.Frames <= 0) map.Call(EmitterStop, B(2147981576L));
					int pitchStep = B(2147981580L);
					gem.RotationX += (short)B(2147981592L);
					gem.RotationZ += (short)B(2147981596L);
					slot.Word(44, slot.Word(44) + slot.Word(60));
					slot.Word(60, slot.Word(60) + B(2147981632L));
					slot.Word(48, slot.Word(48) + pitchStep);
					map.Window[2] += pitchStep;
					// Both phases 0 and 1 test word 44 against the same end value; phase 1 exits
					// only because word 44 is still rising. The last step is saved in word 64 as
					// the starting speed of phase 2.
					if (slot.Word(44) >= end)
					{
						slot.Word(64, pitchStep);
						slot.Phase++;
						Emit(map, B(2147981692L), shake);
						map.Call(SoundStart, (int)Unsigned(program, 2147981748L, 13));
					}
					break;
				// Fall phase: word 48 and Window[2] advance by word 64, which changes by a fixed
				// amount each frame, so the movement is quadratic rather than linear.
				case 2:
					var position = Units(slot);
					Emit(map, B(2147981760L), position);
					Emit(map, B(2147981816L), position);
					gem.RotationX += (short)B(2147981840L);
					gem.RotationZ += (short)B(2147981844L);
					slot.Word(48, slot.Word(48) + slot.Word(64));
					map.Window[2] += slot.Word(64);
					slot.Word(64, slot.Word(64) + B(2147981908L));
					// Compares the threshold, shifted into the upper 16 bits, against word 48; the
					// phase ends as soon as word 48 is at or below it.
					if (Unsigned(program, 2147981916L, 15) << 16 >= slot.Word(48))
					{
						slot.Frames = (short)B(2147981928L);
						slot.Phase++;
						map.Call(EmitterStop, B(2147981932L));
						map.Message(B(2147981956L), B(2147981964L));
					}
					break;
				// Coasts with the same motion as phase 2 for the Frames loaded above, then sends a
				// message and moves to the idle phase 4.
				case 3:
					gem.RotationX += (short)B(2147981984L);
					gem.RotationZ += (short)B(2147981988L);
					slot.Word(48, slot.Word(48) + slot.Word(64));
					map.Window[2] += slot.Word(64);
					slot.Word(64, slot.Word(64) + B(2147982052L));
					if (--slot.Frames <= 0)
					{
						map.Message(B(2147982076L), B(2147982084L));
						slot.Phase++;
					}
					break;
				// Waits for an incoming message, then clears it so the hiding below runs once.
				case 4:
					if (slot.Message != 0)
					{
						slot.Message = 0;
						// Hides instances 13 down to 0. Before each one it checks that the low 16
						// bits of a code word equal slotId * 84, and throws InvalidDataException
						// on a mismatch.
						for (int slotId = 13; slotId >= 0; slotId--)
						{
							// Ids 13 to 1 read consecutive words from 2147982132 (slotId 13 at +0,
							// slotId 1 at +48); id 0 reads 2147982188. So slotId 2 reads
							// 2147982176 and expects 168.
							long address = slotId == 0 ? 2147982188L : 2147982132L + (13 - slotId) * 4L;
							if ((long)(program.Code(address) & 0xFFFFu) != slotId * 84L) throw new InvalidDataException($"Unverified descent hide: {address:x8} holds {program.Code(address):x8}.");
							map.Instances[slotId].Hidden = 1;
						}
						map.Call(EmitterStop, B(2147982124L));
					}
					break;
			}
			// Whatever the phase, the slot position is turned into whole units: a word of 0x5000
			// becomes coordinate 5 after the shift by 12.
			map.Wrap(slot, 40);
			gem.X = slot.Word(40) >> 12;
			gem.Y = slot.Word(44) >> 12;
			gem.Z = slot.Word(48) >> 12;
			gem.Moved = true;
			// Copies the four words from 40 to 52 into the camera target, so the camera follows
			// the instance in the same scaled units.
			for (int element = 0; element < 4; element++) map.Target[element] = slot.Word(40 + element * 4);
			TurnParts(map, slot, Copies, "descent");
			// The matrix is rebuilt from the Euler angles after TurnParts, so the angle changes
			// made by the phase show up in the same frame.
			Bramezo.Battling.BattlingMath.RotMatrixYXZ(gem.RotationX, gem.RotationY, gem.RotationZ, ref gem.Rotation);
			gem.Turned = true;
			return 1;
		}
	}

	public sealed class Wake : IWorldMapTask
	{
		public static readonly Wake Instance = new Wake();

		/// <summary>
		/// Resets both scale words, starts the glow on instances 14 and 15, and returns 3.
		/// </summary>
		public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			Expect(map.Program, "wake init",
				(2147983716L, 2755657760u), (2147983720L, 2889875568u), (2147983724L, 2889875564u),
				(2147983740L, 201451547u), (2147983772L, 201451547u), (2147983784L, 604110851u),
				(2147983548L, 2719350781u), (2147983552L, 201395847u), (2147983568L, 201395862u),
				(2147983636L, 201391706u));
			slot.Phase = 0;
			slot.Word(112, 0);
			slot.Word(108, 0);
			map.Instances[14].Packets.Glow();
			map.Instances[15].Packets.Glow();
			return 3;
		}

		/// <summary>
		/// Keeps the two glow instances on instance 0 and grows their X and Z scale in two stages,
		/// returning 3 instead of 1 on the frame the cycle restarts.
		/// </summary>
		public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			Expect(map.Program, "wake update",
				(2147983856L, 2923627680u), (2147983888L, 2923627764u), (2147983916L, 608305344u),
				(2147983920L, 2898395244u), (2147983924L, 675416064u), (2147983944L, 608305408u),
				(2147983948L, 809664511u), (2147983964L, 675438592u), (2147983980L, 2764046340u),
				(2147984000L, 614834560u), (2147984156L, 2887909384u), (2147984164L, 2887909376u),
				(2147984180L, 2887909396u), (2147984188L, 2887909380u), (2147984196L, 2887974936u),
				(2147984204L, 2887974928u), (2147984208L, 201402227u), (2147984228L, 201402227u),
				(2147984252L, 2923562168u), (2147984316L, 2923562252u));
			var cut = map.Instances[0];
			foreach (int id in new[] { 14, 15 })
			{
				var glow = map.Instances[id];
				glow.X = cut.X;
				glow.Y = cut.Y;
				glow.Z = cut.Z;
				glow.Moved = true;
			}
			short result = 1;
			// Word 108 grows by 0xC0 each frame; it first reaches 0x800 on the eleventh update (11
			// * 0xC0 = 0x840), and only then does word 112 start growing.
			slot.Word(108, slot.Word(108) + 0x00C0);
			// The addition happens before the mask, so the result is (word + 0x100) & 0x7FFF; it
			// takes 96 steps of 0x100 to reach 0x6000.
			if (slot.Word(108) >= 0x0800) slot.Word(112, slot.Word(112) + 0x0100 & 0x7FFF);
			// On reaching 0x6000 both words reset to zero before the matrices are built, so this
			// frame scales both glows to zero width.
			if (slot.Word(112) >= 0x6000)
			{
				result = 3;
				slot.Message = 0;
				slot.Word(112, 0);
				slot.Word(108, 0);
			}
			var first = map.BaseMatrix();
			// X and Z take the current scale word, while Y stays at 0x1000, so only the horizontal
			// size changes.
			BattlingMath.ScaleMatrix(ref first, slot.Word(108), 0x1000, slot.Word(108));
			var second = map.BaseMatrix();
			BattlingMath.ScaleMatrix(ref second, slot.Word(112), 0x1000, slot.Word(112));
			map.Instances[14].Rotation = first;
			map.Instances[14].Turned = true;
			map.Instances[15].Rotation = second;
			map.Instances[15].Turned = true;
			return result;
		}
	}

	public sealed class Trail : IWorldMapTask
	{
		public static readonly Trail Instance = new Trail();

		/// <summary>
		/// Loads the countdown from the program and returns 3.
		/// </summary>
		public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			Expect(map.Program, "trail init", (2147984420L, 2755854370u));
			slot.Frames = (short)Signed(map.Program, 2147984412L);
			return 3;
		}

		/// <summary>
		/// A message of 1 moves the trail start to instance 0's position, scaled back up by 4096.
		/// Then the trail drifts along word 48 and emits each frame until the countdown runs out.
		/// </summary>
		public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			var program = map.Program;
			Expect(program, "trail update",
				(2147984468L, 340787216u), (2147984484L, 2764046340u), (2147984500L, 2898395176u),
				(2147984548L, 2764177442u), (2147984564L, 1006960642u), (2147984576L, 4526113u),
				(2147984588L, 2898395184u), (2147984640L, 201466968u), (2147984660L, 2764177442u),
				(2147984684L, 2898395176u), (2147984704L, 2898395188u), (2147984708L, 201467186u),
				(2147984712L, 604241929u));
			if (slot.Message == 1)
			{
				var instance = map.Instances[0];
				slot.Message = 0;
				slot.Word(40, instance.X << 12);
				slot.Word(44, instance.Y << 12);
				slot.Word(48, instance.Z << 12);
			}
			// Frames is decremented before the test, so a count of N gives N - 1 emitting frames
			// before the stop branch.
			if (--slot.Frames > 0)
			{
				slot.Word(48, slot.Word(48) + (int)(Unsigned(program, 2147984564L, 15) << 16));
				Emit(map, Signed(program, 2147984560L), Units(slot));
				return 1;
			}
			// When the countdown ends it is reloaded, the slot position is reset to the camera
			// focus (four words), the emitter is stopped and 3 is returned.
			slot.Frames = (short)Signed(program, 2147984656L);
			for (int element = 0; element < 4; element++) slot.Word(40 + element * 4, map.Focus[element]);
			map.Call(EmitterStop, Signed(program, 2147984712L));
			return 3;
		}
	}

	public sealed class Splash : IWorldMapTask
	{
		public static readonly Splash Instance = new Splash();

		public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			Expect(map.Program, "splash init",
				(2147984744L, 65011720u),
				(2147984748L, 604110851u));
			return 3;
		}

		public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			Expect(map.Program, "splash update",
				(2147984788L, 2755657732u),
				(2147984836L, 201466968u),
				(2147984840L, 604241930u),
				(2147984848L, 604110851u));
			// Clears any message, emits once at instance 0's coordinates cut to 16 bits, and
			// returns 3 on every call.
			slot.Message = 0;
			var instance = map.Instances[0];
			Emit(map, Signed(map.Program, 2147984840L), ((short)instance.X, (short)instance.Y, (short)instance.Z));
			return 3;
		}
	}

	public sealed class Waves : IWorldMapTask
	{
		public static readonly Waves Instance = new Waves();

		/// <summary>
		/// Places instance 16 at X and Z read from the program, with each value shifted into the
		/// upper 16 bits. It faces the instance about Y only, then builds its rotation matrix once.
		/// </summary>
		public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			var program = map.Program;
			Expect(program, "waves init",
				(2147980540L, 2892103720u), (2147980548L, 2892103728u), (2147980560L, 2757754912u),
				(2147980564L, 2761950552u), (2147980568L, 2762081626u), (2147980572L, 2761950556u),
				(2147980576L, 201402955u), (2147980588L, 604110849u));
			slot.Word(40, (int)(Unsigned(program, 2147980528L, 15) << 16));
			slot.Word(48, (int)(Unsigned(program, 2147980544L, 15) << 16));
			slot.Phase = 0;
			var instance = map.Instances[16];
			instance.RotationX = 0;
			instance.RotationY = (short)Signed(program, 2147980552L);
			instance.RotationZ = 0;
			BattlingMath.RotMatrixYXZ(instance.RotationX, instance.RotationY, instance.RotationZ, ref instance.Rotation);
			instance.Turned = true;
			return 1;
		}

		/// <summary>
		/// A message hides instance 16 for good. Each frame word 44 is set from the sea surface
		/// height at the slot's X and Z, so the instance rides the waves.
		/// </summary>
		public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			Expect(map.Program, "waves update",
				(2147980636L, 272629765u), (2147980652L, 2785017860u), (2147980656L, 2757887296u),
				(2147980660L, 201477333u), (2147980676L, 201477783u), (2147980684L, 1006829569u),
				(2147980688L, 878936064u), (2147980696L, 2919366700u), (2147980716L, 2894202184u),
				(2147980732L, 2894202188u), (2147980748L, 2894267728u));
			var instance = map.Instances[16];
			if (slot.Message != 0)
			{
				slot.Message = 0;
				instance.Hidden = 1;
			}
			map.Wrap(slot, 40);
			// 98304 is 24 << 12, so after the shift below the instance sits 24 units from the
			// sampled surface height.
			slot.Word(44, map.Package.SurfaceHeight(slot.Word(40), slot.Word(48), map.Clock, map.WavePhase) + 98304);
			instance.X = slot.Word(40) >> 12;
			instance.Y = slot.Word(44) >> 12;
			instance.Z = slot.Word(48) >> 12;
			instance.Moved = true;
			return 1;
		}
	}

	public sealed class QuakeDirector : IWorldMapTask
	{
		public static readonly QuakeDirector Instance = new QuakeDirector();

		/// <summary>
		/// Base addresses of two parallel halfword tables: the next phase, and the number of frames
		/// to wait after it. Entry i sits at base + i * 2, so entry 3 is at base + 6.
		/// </summary>
		private const long Phases = 2148115536L;
		private const long Waits = 2148115564L;

		/// <summary>
		/// Starts with index 0 in word 80 and loads the first phase and wait from the tables.
		/// </summary>
		public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			var program = map.Program;
			Expect(program, "director init",
				(2147985860L, 2891972688u), (2147985872L, 2491720784u), (2147985880L, 2758017056u),
				(2147985892L, 2485298284u), (2147985900L, 2757885986u));
			slot.Word(80, 0);
			slot.Phase = program.Half(Phases);
			slot.Frames = program.Half(Waits + slot.Word(80) * 2);
			return 1;
		}

		/// <summary>
		/// Phase 1 counts down the wait. Every other case runs its action for one frame and sets
		/// the phase back to 1, so the wait loaded with that phase runs after its action.
		/// </summary>
		public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			var program = map.Program;
			void Sound(long ori) => PlaySound(map, ori);
			void Fixed(long ori) => map.Call(SoundStartFixed, (int)Unsigned(program, ori, 13));
			// Starts the emitter group read from the given address, with five zero arguments.
			void Emitter(long group) => map.Call(EmitterStart, Signed(program, group), 0, 0, 0, 0, 0);
			Expect(program, "director update",
				(2147985948L, 744620044u), (2147985968L, 2351102916u), (2147986004L, 71368882u),
				(2147986032L, 2485298256u), (2147986040L, 2785148960u), (2147986056L, 2485363820u),
				(2147986064L, 2919366736u), (2147986072L, 2785214498u), (2147986212L, 201385880u),
				(2147986540L, 201385862u), (2147986572L, 201385862u), (2147986680L, 2887963596u),
				(2147986700L, 2887832916u), (2147986708L, 2887833548u), (2147986712L, 2785148960u),
				(2147986084L, 201466968u), (2147986164L, 201466968u), (2147986180L, 201466968u));
			Table(program, "director", 2147941316L,
				2147986716u, 2147985984u, 2147986076u, 2147986136u, 2147986292u, 2147986324u,
				2147986468u, 2147986588u, 2147986608u, 2147986628u, 2147986660u, 2147986692u);
			switch (slot.Phase)
			{
				// Reads the entry at word 80 and then advances the index; Init does not advance
				// it, so the first reload here reads entry 0 again.
				case 1:
					if (--slot.Frames < 0)
					{
						int index = slot.Word(80);
						slot.Phase = program.Half(Phases + index * 2);
						slot.Frames = program.Half(Waits + index * 2);
						slot.Word(80, index + 1);
					}
					break;
				case 2:
					Emitter(2147986076L);
					slot.Phase = 1;
					Sound(2147986124L);
					break;
				case 3:
					Send(map, 2147986136L, 2147986144L);
					slot.Phase = 1;
					Emitter(2147986148L);
					Emitter(2147986172L);
					Sound(2147986216L);
					Sound(2147986248L);
					Sound(2147986280L);
					break;
				case 4:
					Send(map, 2147986292L, 2147986300L);
					Send(map, 2147986304L, 2147986312L);
					slot.Phase = 1;
					break;
				case 5:
					Send(map, 2147986324L, 2147986332L);
					Send(map, 2147986336L, 2147986344L);
					Send(map, 2147986348L, 2147986356L);
					slot.Phase = 1;
					Sound(2147986392L);
					Sound(2147986424L);
					Sound(2147986456L);
					break;
				case 6:
					Send(map, 2147986468L, 2147986476L);
					slot.Phase = 1;
					Sound(2147986512L);
					Fixed(2147986544L);
					Fixed(2147986576L);
					break;
				case 7:
					Send(map, 2147986588L, 2147986596L);
					slot.Phase = 1;
					break;
				case 8:
					Send(map, 2147986608L, 2147986616L);
					slot.Phase = 1;
					break;
				case 9:
					Send(map, 2147986628L, 2147986636L);
					Send(map, 2147986640L, 2147986648L);
					slot.Phase = 1;
					break;
				// Sends message 0 and sets the fade step; both values come from the program.
				case 10:
					map.Message(0, Signed(program, 2147986668L));
					map.FadeStep = Signed(program, 2147986672L);
					slot.Phase = 1;
					break;
				// Turns the cutscene off with exit code 0. A phase outside 1 to 11 matches no
				// case, so the director stays in it and does nothing.
				case 11:
					map.Enabled = 0;
					map.ExitCode = 0;
					slot.Phase = 1;
					break;
			}
			return 1;
		}
	}

	public sealed partial class QuakeCamera : IWorldMapTask
	{
		/// <summary>
		/// Sets the camera's centre, distance, pitch and yaw from the program with roll zero, puts
		/// target and position on the focus, loads word 80 and returns 1.
		/// </summary>
		public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
		{
			var program = map.Program;
			Expect(program, "quaking camera init",
				(2147986772L, 2887958028u), (2147986784L, 2887963632u), (2147986796L, 2753740088u),
				(2147986808L, 2753740090u), (2147986828L, 2753609020u), (2147986840L, 2888023592u),
				(2147986848L, 2888029532u), (2147986860L, 2888154668u), (2147986868L, 2888160608u),
				(2147986876L, 2888220208u), (2147986884L, 2888226148u), (2147986888L, 2890072144u));
			map.CentreY = Signed(program, 2147986764L);
			map.Distance = (int)(Unsigned(program, 2147986776L, 15) << 16);
			map.Pitch = (short)Signed(program, 2147986788L);
			map.Yaw = (short)Signed(program, 2147986800L);
			map.Roll = 0;
			// Only the first three focus elements are copied, so the fourth element of Target and
			// Position keeps its earlier value.
			for (int element = 0; element < 3; element++)
			{
				map.Target[element] = map.Focus[element];
				map.Position[element] = map.Focus[element];
			}
			slot.Word(80, Signed(program, 2147986852L));
			return 1;
		}
	}
}
