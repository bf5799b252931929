/*
 * Turns events from a tuning knob device (knob rotation and clicks on left, middle, right and knob
 * buttons) into changes on one radio slice. The FlexControl setter subscribes the two handlers and
 * sets the device LEDs. getSlice picks the target slice from sliceAssignment through the main
 * window. Button clicks set currentKnobFunction, toggle or clear RIT/XIT, swap the AGC-T and AF
 * roles, or cycle the active slice. Knob rotation then applies currentKnobFunction to that slice.
 * lastButtonClicked, currentKnobFunction and currentTuneStepHz are shared by the handlers and the
 * property setters.
 */
using System;
using System.Linq;
using Flex.Smoothlake.FlexLib;

namespace Bridge
{
	public class FlexControlInterface
	{
		/// <summary>
		/// Source of the radio, the tune step list and index, the IQ slot mapping and the RIT/XIT
		/// link and toggle options; both handlers do nothing while it is null.
		/// </summary>
		private MainWindow mainwin = null;
		/// <summary>
		/// Recomputed from mainwin.RxitLink on every knob rotation, so its initial value only
		/// matters until the first event.
		/// </summary>
		private RXITMode rxitMode = RXITMode.Linked;
		private Flex.Control.FlexControl flexControl = null;
		/// <summary>
		/// RIT/XIT change per knob detent, in Hz, since ShouldTuneEdge scales RITFreq by 1e-6 to
		/// reach MHz.
		/// </summary>
		private const int rxitStep = 10;

		public Flex.Control.FlexControl FlexControl
		{
			get { return flexControl;  }
			// The old device is unsubscribed and its LEDs turned off before the swap, so it no
			// longer drives the slice; the new device's LEDs light the last clicked button.
			set
			{
				if (flexControl != null) {
					// remove event
					flexControl.KnobRotated -= new Flex.Control.FlexControl.KnobRotatedEventHandler(FlexControl_KnobRotated);
					flexControl.ButtonClicked -= new Flex.Control.FlexControl.ButtonClickedEventHandler(FlexControl_ButtonClicked);
					flexControl.SetLEDStatus(false, false, false);
				}

				flexControl = value;

				if (flexControl != null) {
					// add event
					flexControl.KnobRotated += new Flex.Control.FlexControl.KnobRotatedEventHandler(FlexControl_KnobRotated);
					flexControl.ButtonClicked += new Flex.Control.FlexControl.ButtonClickedEventHandler(FlexControl_ButtonClicked);
					flexControl.SetLEDStatus(lastButtonClicked == Flex.Control.FlexControl.Button.Left, lastButtonClicked == Flex.Control.FlexControl.Button.Mid, lastButtonClicked == Flex.Control.FlexControl.Button.Right);
				}
			}
		}

		public FlexControlInterface(MainWindow mw) {
			this.mainwin = mw;
		}

		/// <summary>
		/// Only turns the LEDs off; it is a no-op when no device is attached.
		/// </summary>
		public void Cleanup() {
			if (flexControl == null) return;
			try
			{
				flexControl.SetLEDStatus(false, false, false);
			}
			// on app exit this call may fail; the failure is ignored
			catch (Exception){ }
		}

		private bool tuningAcceleration = true;
		public bool TuningAcceleration
		{
			get { return tuningAcceleration; }
			set { tuningAcceleration = value; }
		}

		private FlexControlSliceAssignment sliceAssignment = FlexControlSliceAssignment.None;
		public FlexControlSliceAssignment SliceAssignment
		{
			get { return sliceAssignment; }
			set { sliceAssignment = value; }
		}

		/// <summary>
		/// Decides what a knob rotation changes; it is set by clicks and by the button function
		/// setters below.
		/// </summary>
		private FlexControlKnobFunction currentKnobFunction = FlexControlKnobFunction.TuneSlice;
		private FlexControlKnobFunction buttonLeftFunction = FlexControlKnobFunction.TuneRIT;
		public FlexControlKnobFunction ButtonLeftFunction
		{
			get { return buttonLeftFunction; }
			set
			{
				// If this button was the last one clicked, its new function takes effect at once
				// rather than on the next click.
				buttonLeftFunction = value;
				if (lastButtonClicked == Flex.Control.FlexControl.Button.Left)
					currentKnobFunction = value;
			}
		}
		private FlexControlKnobFunction buttonMidFunction = FlexControlKnobFunction.TuneAGCT;
		public FlexControlKnobFunction ButtonMidFunction
		{
			get { return buttonMidFunction; }
			set
			{
				buttonMidFunction = value;
				if (lastButtonClicked == Flex.Control.FlexControl.Button.Mid)
					currentKnobFunction = value;
			}
		}
		private FlexControlKnobFunction buttonRightFunction = FlexControlKnobFunction.TuneXIT;
		public FlexControlKnobFunction ButtonRightFunction
		{
			get { return buttonRightFunction; }
			set
			{
				buttonRightFunction = value;
				if (lastButtonClicked == Flex.Control.FlexControl.Button.Right)
					currentKnobFunction = value;
			}
		}
		private FlexControlKnobFunction buttonKnobFunction = FlexControlKnobFunction.TuneSlice;
		public FlexControlKnobFunction ButtonKnobFunction
		{
			get { return buttonKnobFunction; }
			set
			{
				buttonKnobFunction = value;
				if (lastButtonClicked == Flex.Control.FlexControl.Button.Knob)
					currentKnobFunction = value;
			}
		}

		/// <summary>
		/// Moves num_steps grid points of step_size_hz and always lands on the grid. Example:
		/// 14.0701234 MHz, step 100 gives 14070123 Hz and grid index 140701; +1 gives 14.0702. A
		/// step size of zero throws on the division.
		/// </summary>
		public double SnapTune(double freq_mhz, int step_size_hz, int num_steps)
		{
			long freq_hz = (long)Math.Round(freq_mhz * 1e6);
			long step = freq_hz / step_size_hz;

			// Integer division truncates toward zero, so an off-grid frequency already sits one
			// step above its grid index. Going down one step from 14070123 Hz makes num_steps 0,
			// snapping to 14.0701 instead of skipping to 14.0700.
			if (num_steps < 0 && (freq_hz % step_size_hz) != 0)
				num_steps++;

			step += num_steps;
			freq_hz = step * step_size_hz;

			// Rounding to six decimals (1 Hz) removes floating error left by the 1e-6 scaling.
			return Math.Round(freq_hz * 1e-6, 6);
		}

		/// <summary>
		/// Starts as Knob, matching the default currentKnobFunction of TuneSlice, which is also
		/// buttonKnobFunction's default.
		/// </summary>
		private Flex.Control.FlexControl.Button lastButtonClicked = Flex.Control.FlexControl.Button.Knob;

		private int currentTuneStepHz = 1;
		/// <summary>
		/// With acceleration on and more than one step in an event, it returns the entry one above
		/// mainwin.TuneStepIndex, clamped to the last entry. With five entries, index 2 yields
		/// entry 3 and index 4 stays at 4. TuneStepIndex itself is not changed.
		/// </summary>
		private int GetTuneStep(int steps)
		{
			if (tuningAcceleration && steps > 1)
			{
				int current_index = mainwin.TuneStepIndex;
				int new_index = current_index + 1;
				if (new_index > mainwin.TuneStepList.Count - 1)
					new_index = mainwin.TuneStepList.Count - 1;

				return mainwin.TuneStepList[new_index].StepHz;
			}
			else
				return currentTuneStepHz; // just leave the same
		}

		/// <summary>
		/// Slot1 to Slot4 map through getIQSlice(0..3), where a negative index means no slice.
		/// Active takes the first active slice in SliceList. None or no radio returns null, which
		/// makes both handlers return early.
		/// </summary>
		public Slice getSlice()
		{
			Radio radio = mainwin.radio;
			if (radio == null) return null;

			Slice s = null;
			int slice_index = -1;

			switch (sliceAssignment)
			{
				case FlexControlSliceAssignment.Slot1:
					slice_index = mainwin.getIQSlice(0);
					if (slice_index >= 0)
						s = mainwin.radio.FindSliceByIndex(slice_index);
					break;
				case FlexControlSliceAssignment.Slot2:
					slice_index = mainwin.getIQSlice(1);
					if (slice_index >= 0)
						s = mainwin.radio.FindSliceByIndex(slice_index);
					break;
				case FlexControlSliceAssignment.Slot3:
					slice_index = mainwin.getIQSlice(2);
					if (slice_index >= 0)
						s = mainwin.radio.FindSliceByIndex(slice_index);
					break;
				case FlexControlSliceAssignment.Slot4:
					slice_index = mainwin.getIQSlice(3);
					if (slice_index >= 0)
						s = mainwin.radio.FindSliceByIndex(slice_index);
					break;
				case FlexControlSliceAssignment.Active:
					foreach (Slice sl in mainwin.radio.SliceList)
					{
						if (sl.Active)
						{
							s = sl;
							break;
						}
					}
					break;
				case FlexControlSliceAssignment.None:
					break;
			}

			return s;
		}

		/// <summary>
		/// Shifts the panadapter center just enough to keep the filter passband on screen. Example:
		/// center 14.1, bandwidth 0.2 shows 14.0 to 14.2. At freq 14.199 with FilterHigh 3000 Hz,
		/// thehi is 14.202, so the center moves up 0.002.
		/// </summary>
		private void checkSliceVisible(Slice s, double freq)
		{
			Panadapter p = s.Panadapter;

			double st = p.CenterFreq - p.Bandwidth / 2;
			double end = p.CenterFreq + p.Bandwidth / 2;

			double thelo = freq + s.FilterLow / 1e6;
			double thehi = freq + s.FilterHigh / 1e6;

			if (thehi > end)
				p.CenterFreq = p.CenterFreq + (thehi - end);
			else if (thelo < st)
				p.CenterFreq = p.CenterFreq + (thelo - st);
		}

		/// <summary>
		/// The edges are pulled in by 10% of the bandwidth on each side. With center 14.1 and
		/// bandwidth 0.2, tuning down past 14.02 or up past 14.18 returns true. An unchanged
		/// frequency returns false.
		/// </summary>
		public bool ShouldTuneEdge(Slice s, double new_freq)
		{
			Panadapter p = s.Panadapter;
			double buffer = p.Bandwidth * 0.1;

			double low_edge = p.CenterFreq - p.Bandwidth / 2 + buffer;
			double high_edge = p.CenterFreq + p.Bandwidth / 2 - buffer;


			if (new_freq < s.Freq)
			{
				// Min and Max keep the carrier itself in the check when the filter lies wholly on
				// one side of it.
				double lo = Math.Min(new_freq, new_freq + s.FilterLow * 1e-6);
				if(s.RITOn)
					lo += s.RITFreq * 1e-6;

				if (lo < low_edge)
					return true;
			}
			else if (new_freq > s.Freq)
			{
				double hi = Math.Max(new_freq, new_freq + s.FilterHigh * 1e-6);
				if (s.RITOn)
					hi += s.RITFreq * 1e-6;

				if (hi > high_edge)
					return true;
			}

		
			return false;
		}

		public void FlexControl_KnobRotated(Flex.Control.FlexControl.RotateDirection dir, int num_steps)
		{
			if (mainwin == null) return;

			if (mainwin.RxitLink) rxitMode = RXITMode.Linked; else rxitMode = RXITMode.Independent;

			Slice s = getSlice();
			if (s == null) return;

			// Refreshed from the slice before GetTuneStep, so non-accelerated tuning uses the
			// slice's own step.
			currentTuneStepHz = s.TuneStep;

			// Acceleration turns a multi-step frequency rotation into one step of the next larger
			// tune step, so num_steps is reset to 1 after the step is chosen; the order matters
			// because GetTuneStep reads the original count. Other knob functions keep the count.
			int step_size = GetTuneStep(num_steps);
			// The checks after GetTuneStep stop a larger step from also being multiplied by the
			// detent count. RIT, XIT, AF and AGC keep the full count.
			if(num_steps > 1 && tuningAcceleration && currentKnobFunction == FlexControlKnobFunction.TuneSlice)
				num_steps = 1;

			switch (currentKnobFunction)
			{
				case FlexControlKnobFunction.TuneSlice:
					Panadapter pan = s.Panadapter;
					// AutoCenter is off while the frequency and center change and is turned back
					// on afterwards.
					pan.AutoCenter = false;

					double new_freq;
					switch (dir)
					{
						case Flex.Control.FlexControl.RotateDirection.Right:
							new_freq = SnapTune(s.Freq, step_size, num_steps);
							if (ShouldTuneEdge(s, new_freq)) {
								// The center shifts by the same delta as the frequency, so near an
								// edge the display scrolls with the slice instead of letting it
								// run off.
								pan.CenterFreq += new_freq - s.Freq;
							}
							s.Freq = new_freq;
							break;
						case Flex.Control.FlexControl.RotateDirection.Left:
							new_freq = SnapTune(s.Freq, step_size, -num_steps);
							if (ShouldTuneEdge(s, new_freq))
							{
								pan.CenterFreq += new_freq - s.Freq;
							}
							s.Freq = new_freq;
							break;
					}
					
					pan.AutoCenter = true;
					break;
				case FlexControlKnobFunction.TuneRIT:
					switch (dir)
					{
						case Flex.Control.FlexControl.RotateDirection.Right:
							s.RITFreq += num_steps * rxitStep;
							break;
						case Flex.Control.FlexControl.RotateDirection.Left:
							s.RITFreq -= num_steps * rxitStep;
							break;
					}
					// In linked mode XIT follows RIT; the inequality check avoids writing an equal
					// value back.
					if (rxitMode == RXITMode.Linked && s.RITFreq != s.XITFreq)
						s.XITFreq = s.RITFreq;
					break;
				case FlexControlKnobFunction.TuneXIT:
					switch (dir)
					{
						case Flex.Control.FlexControl.RotateDirection.Right:
							s.XITFreq += num_steps * rxitStep;
							break;
						case Flex.Control.FlexControl.RotateDirection.Left:
							s.XITFreq -= num_steps * rxitStep;
							break;
					}
					if (rxitMode == RXITMode.Linked && s.XITFreq != s.RITFreq)
						s.RITFreq = s.XITFreq;
					break;
				case FlexControlKnobFunction.TuneAF:
					switch (dir)
					{
						case Flex.Control.FlexControl.RotateDirection.Right:
							// Audio gain and AGC threshold move one unit per detent, with no
							// acceleration.
							s.AudioGain += num_steps;
							break;
						case Flex.Control.FlexControl.RotateDirection.Left:
							s.AudioGain -= num_steps;
							break;
					}
					break;
				case FlexControlKnobFunction.TuneAGCT:
					switch (dir)
					{
						case Flex.Control.FlexControl.RotateDirection.Right:
							s.AGCThreshold += num_steps;
							break;
						case Flex.Control.FlexControl.RotateDirection.Left:
							s.AGCThreshold -= num_steps;
							break;
					}
					break;
				case FlexControlKnobFunction.None:
					break;
			}
		}

		public void FlexControl_ButtonClicked(Flex.Control.FlexControl.Button button, Flex.Control.FlexControl.ClickType type)
		{
			if (mainwin == null) return;

			Slice s = getSlice();
			if (s == null) return;

			// This is recorded before dispatch, so the ButtonMidFunction assignments below also
			// update currentKnobFunction when Mid was clicked.
			lastButtonClicked = button;
			FlexControlKnobFunction function = FlexControlKnobFunction.None;

			switch (button)
			{
				case Flex.Control.FlexControl.Button.Left:
					function = buttonLeftFunction;
					break;
				case Flex.Control.FlexControl.Button.Mid:
					function = buttonMidFunction;
					break;
				case Flex.Control.FlexControl.Button.Right:
					function = buttonRightFunction;
					break;
				case Flex.Control.FlexControl.Button.Knob:
					function = buttonKnobFunction;
					break;
			}

			if (function == FlexControlKnobFunction.TuneRIT)
			{
				// A double click or hold clears the offset, and the XIT offset as well when
				// RIT/XIT are linked; a single click toggles or selects.
				if (type == Flex.Control.FlexControl.ClickType.Double || type == Flex.Control.FlexControl.ClickType.Hold)
				{
					// clear RIT
					s.RITFreq = 0;

					if (mainwin.RxitLink)
					{
						s.XITFreq = 0;
					}
				}
				else
				{
					// RIT toggle
					if (s.RITOn)
					{
						// RIT was on
						if (currentKnobFunction == FlexControlKnobFunction.TuneRIT)
						{
							// it's currently selected; turn it off
							s.RITOn = false;
							currentKnobFunction = FlexControlKnobFunction.TuneSlice;
						}
						else
						{
							// it's not currently selected, but is on, so just select it
							currentKnobFunction = FlexControlKnobFunction.TuneRIT;
						}
					}
					else
					{
						// rit was not on; turn it on and select it
						s.RITOn = true;
						// With RxitToggle set, RIT and XIT are mutually exclusive; the XIT branch
						// mirrors this.
						if (s.XITOn && mainwin.RxitToggle)
						{
							s.XITOn = false;
						}
						currentKnobFunction = FlexControlKnobFunction.TuneRIT;
					}
				}
			}
			else if (function == FlexControlKnobFunction.TuneXIT)
			{
				if (type == Flex.Control.FlexControl.ClickType.Double || type == Flex.Control.FlexControl.ClickType.Hold)
				{
					// clear XIT
					s.XITFreq = 0;

					if (mainwin.RxitLink)
					{
						s.RITFreq = 0;
					}
				}
				else
				{
					// XIT toggle
					if (s.XITOn)
					{
						// XIT was on
						if (currentKnobFunction == FlexControlKnobFunction.TuneXIT)
						{
							// it's currently selected; turn it off
							s.XITOn = false;
							currentKnobFunction = FlexControlKnobFunction.TuneSlice;
						}
						else
						{
							// it's not currently selected, but is on, so just select it
							currentKnobFunction = FlexControlKnobFunction.TuneXIT;
						}
					}
					else
					{
						// XIT was not on; turn it on and select it
						s.XITOn = true;
						if (s.RITOn && mainwin.RxitToggle)
						{
							s.RITOn = false;
						}

						currentKnobFunction = FlexControlKnobFunction.TuneXIT;
					}
				}
			}
			else if (function == FlexControlKnobFunction.TuneAGCT)
			{
				if (type == Flex.Control.FlexControl.ClickType.Double || type == Flex.Control.FlexControl.ClickType.Hold)
				{
					// This always reassigns the Mid button, and the middle LED reports whether Mid
					// is in AF mode.
					this.ButtonMidFunction = FlexControlKnobFunction.TuneAF;
					currentKnobFunction = FlexControlKnobFunction.TuneAF;
				}
				else
				{
					currentKnobFunction = FlexControlKnobFunction.TuneAGCT;
				}
			}
			else if (function == FlexControlKnobFunction.TuneAF)
			{
				if (type == Flex.Control.FlexControl.ClickType.Double || type == Flex.Control.FlexControl.ClickType.Hold)
				{
					this.ButtonMidFunction = FlexControlKnobFunction.TuneAGCT;
					currentKnobFunction = FlexControlKnobFunction.TuneAGCT;
				}
				else
				{
					currentKnobFunction = FlexControlKnobFunction.TuneAF;
				}
			}
			else if (sliceAssignment == FlexControlSliceAssignment.Active && function == FlexControlKnobFunction.TuneSlice && (type == Flex.Control.FlexControl.ClickType.Double || type == Flex.Control.FlexControl.ClickType.Hold))
			{
				// special case, toggle active slice
				Slice sprev = null;
				// The first pass finds the active slice, then activates the next slice after it
				// that is not a diversity child, skipping locked slices when KnobActiveSkipLocked
				// is set. Clearing sprev marks success.
				foreach (Slice sl in mainwin.radio.SliceList)
				{
					if (sprev != null)
					{
						if(!mainwin.KnobActiveSkipLocked || (mainwin.KnobActiveSkipLocked && !sl.Lock))
							if (!sl.DiversityChild)
							{
								sl.Active = true;
								sprev = null;
								break;
							}
					}
					else if(sl.Active)
					{
						sprev = sl;					
					}
				}

				// no eligible slice after the active one; select the 1st available
				if (sprev != null)
				{
					// The wrap-around may pick the slice that is already active when it is the
					// only eligible one.
					foreach (Slice sl in mainwin.radio.SliceList)
					{
						if (!mainwin.KnobActiveSkipLocked || (mainwin.KnobActiveSkipLocked && !sl.Lock))
							if (!sl.DiversityChild)
							{
								sl.Active = true;
								break;
							}
					}
				}

			}
			else
			{
				// Any other click, including a single click selecting TuneSlice, selects that
				// function and turns RIT off.
				currentKnobFunction = function;
				if (s.RITOn) s.RITOn = false;
			}

			// Left LED shows RIT on, middle shows the AF role and right shows XIT on. This differs
			// from the FlexControl setter, which lights the last clicked button.
			flexControl.SetLEDStatus(s.RITOn, ButtonMidFunction == FlexControlKnobFunction.TuneAF, s.XITOn);
		}
	}
}
